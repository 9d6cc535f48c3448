/*
 * Receives the access and refresh tokens deserialized from the token endpoint's JSON reply.
 */
namespace RUCS2017DatasourceBusinessCentral
{
    public class TBusinessCentralAccessTokenResponse
    {
        public string access_token { get; set; }
        public string refresh_token { get; set; }
    }
}
