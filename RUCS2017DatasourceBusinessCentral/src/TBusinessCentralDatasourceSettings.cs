/*
 * Settings parsed from the datasource JSON: an optional access token and a refresh token.
 */
namespace RUCS2017DatasourceBusinessCentral
{
    public class TBusinessCentralDatasourceSettings
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
    }
}
