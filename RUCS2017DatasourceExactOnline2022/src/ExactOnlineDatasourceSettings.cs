namespace RUCS2017DatasourceExactOnline2022
{
    /// <summary>
    /// Settings read from the datasource JSON. AccessTokenExpires is "yyyy-MM-dd HH:mm:ss" and
    /// Divisions a comma-separated list of division codes.
    /// </summary>
    public class ExactOnlineDatasourceSettings
    {
        public string ServerUrl { get; set; }
        public string AccessToken { get; set; }
        public string AccessTokenExpires { get; set; }
        public string RefreshToken { get; set; }
        public string Divisions { get; set; }
    }
}
