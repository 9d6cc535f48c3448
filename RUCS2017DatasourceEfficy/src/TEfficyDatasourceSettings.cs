namespace RUCS2017DatasourceEfficy
{
    /// <summary>
    /// Efficy datasource settings
    /// </summary>
    public class TEfficyDatasourceSettings
    {
        /// <summary>
        /// User Name used to login to Efficy
        /// </summary>
        public string UserName { get; set; }
        /// <summary>
        /// Url of the Efficy's system
        /// </summary>
        public string Url { get; set; }
        /// <summary>
        /// Password of the user
        /// </summary>
        public string PassWord { get; set; }
    }
}
