namespace BravaLor.Datasource2
{
    public class TDatasourceBulkInsertFileInfo
    {
        public string FileName { get; set; }
        public int Records { get; set; }
    }

    public class TDatasourceDataRequest
    {
        public string JsonDatasourceSettings { get; set; }
        public string Reference { get; set; }
        /// <summary>
        /// Number of records per portion. Defaults to 100.
        /// </summary>
        public int PortionSize { get; set; } = 100;
    }

    public class TDatasourceDataPreviewRequest :  TDatasourceDataRequest
    {
        public int RequestSize { get; set; } = 100; 
    }


    /// <summary>
    /// Used for requesting now datasource data, to be used as request body. The Info property depend on the datasource type etc... and can be null
    /// </summary>
    public class TDatasourceInfoRequest
    {
        public string JsonDatasourceSettings { get; set; }
        public string Reference { get; set; }
        public string Info { get; set; }
    }

    public class TCrmFrontendTokenResponse
    {
        public string AccessToken { get; set; }
        /// <summary>
        /// Null when the provider does not report an expiry.
        /// </summary>
        public int? AccessTokenExpiresIn { get; set; }  // seconds until expiration
        public string RefreshToken { get; set; }
    }

}
