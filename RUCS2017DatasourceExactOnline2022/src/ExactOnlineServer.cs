namespace RUCS2017DatasourceExactOnline2022
{
    /// <summary>
    /// One entry of the server table: a country's Exact Online host and the OAuth client for it.
    /// </summary>
    public class ExactOnlineServer
    {
        public string Country { get; set; }
        public string ServerUrl { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string RedirectUri { get; set; }
    }
}
