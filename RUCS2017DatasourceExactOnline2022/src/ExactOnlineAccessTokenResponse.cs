namespace RUCS2017DatasourceExactOnline2022
{
    /// <summary>
    /// Names match the JSON keys of the token endpoint response; expires_in comes as a string of
    /// seconds.
    /// </summary>
    public class ExactOnlineAccessTokenResponse
    {
        public string access_token { get; set; }
        public string expires_in { get; set; }
        public string refresh_token { get; set; }
    }
}
