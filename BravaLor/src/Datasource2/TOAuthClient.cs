/*
 * OAuth 2 client that talks to a token endpoint with form-encoded POSTs. The authorization code
 * flow runs GetAuthorizationUrl, then GetRefreshToken with the returned code. After that,
 * GetAccessToken hands out the stored access token and refreshes it with the stored refresh token
 * once it has expired. ClientConfigRecord and ServiceConfigRecord must be set before any call,
 * since every request reads them. Failures are reported through OnLog and as false, null or an
 * empty string, not as exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using System.Collections.Specialized;

namespace BravaLor.Datasource2
{
    public class TOAuthLogEventArgs : System.EventArgs
    {
        public TDatasourceLogLevelEnum Level { get; set; }
        public string Message { get; set; }
    }

    public class TOAuthClientConfigRecord
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string Scope { get; set; }
    }

    public class TOAuthServiceConfigRecord
    {
        public string RedirectUri { get; set; }
        public string TokenUri { get; set; }
        public string AuthorizationUri { get; set; }
        public Dictionary<string, string> ExtraAuthorizationParams { get; set; }
    }

    public class TOAuthAuthorizationResult
    {
        /// <summary>
        /// Stamped in the constructor, which JsonConvert runs while parsing a token response, so
        /// expiry counts from when the response was read.
        /// </summary>
        private readonly DateTime Acquired;

        public TOAuthAuthorizationResult()
        {
            Acquired = DateTime.UtcNow;
        }

        public string access_token { get; set; }
        public string token_type { get; set; }
        /// <summary>
        /// Stays 0 when the response lacks it, which makes IsExpired true as soon as the clock
        /// passes the parse time.
        /// </summary>
        public int expires_in { get; set; }

        public string refresh_token { get; set; }

        /// <summary>
        /// UTC time the token was acquired
        /// </summary>
        public DateTime AquiredAt { get { return Acquired; } }

        /// <summary>
        /// UTC time when this token can expire
        /// </summary>
        public DateTime ExpiresAt { get { return Acquired + TimeSpan.FromSeconds(expires_in); } }

        /// <summary>
        /// Example: acquired at T with expires_in 3600, the token is expired at any time after T
        /// plus one hour; no safety margin is subtracted.
        /// </summary>
        public bool IsExpired { get { return DateTime.UtcNow > Acquired + TimeSpan.FromSeconds(expires_in); } }
    }

    public class TOAuthClient
    {
        private TOAuthClientConfigRecord mClientConfigRecord;
        private TOAuthServiceConfigRecord mServiceConfigRecord;
        private TOAuthAuthorizationResult mAuthorizationResult;

        protected bool IsAuthorized()
        {
            // A result without access_token counts as not authorized, even if it holds a refresh
            // token.
            return mAuthorizationResult != null && !string.IsNullOrEmpty(mAuthorizationResult.access_token);
        }

        private bool RequestAuthorization(NameValueCollection aDataToSend)
        {
            // UTF8Encoding(false) writes no byte order mark; the collection's ToString yields the
            // url-encoded key=value&... body.
            var _PostData = new UTF8Encoding(false).GetBytes(aDataToSend.ToString());

            var uri = new UriBuilder(mServiceConfigRecord.TokenUri);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri.Uri.ToString());
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded;charset=UTF-8";

            try
            {
                using (Stream _PostStream = request.GetRequestStream())
                {
                    _PostStream.Write(_PostData, 0, _PostData.Length);
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream))
                {
                    string _Response = reader.ReadToEnd();
                    // A service that keeps its refresh token answers a refresh without one; the
                    // refresh token that was sent then stays in use.
                    TOAuthAuthorizationResult _Result = JsonConvert.DeserializeObject<TOAuthAuthorizationResult>(_Response);
                    if (string.IsNullOrEmpty(_Result.refresh_token))
                    {
                        _Result.refresh_token = aDataToSend["refresh_token"];
                    }
                    // Replaced only after a successful parse; on failure the previous result
                    // stays.
                    mAuthorizationResult = _Result;
                    return true;
                }
            }
            catch (WebException webEx)
            {
                // A non-success HTTP status arrives as WebException; closing its response frees
                // the connection.
                webEx.Response?.Close();
                FireLogEvent(TDatasourceLogLevelEnum.Warning, $"WebException occurred in RequestAuthorization: e={webEx.Message}");
            }
            catch (Exception ex)
            {
                // Also catches parse failures, such as a body that JSON.NET turns into null, which
                // makes the refresh_token check throw.
                FireLogEvent(TDatasourceLogLevelEnum.Warning, $"Exception occurred in RequestAuthorization: e={ex.Message}");
            }

            return false;
        }

        protected void FireLogEvent(TDatasourceLogLevelEnum aLevel, string aMessage)
        {
            if (OnLog != null)
            {
                OnLog(this, new TOAuthLogEventArgs() { Level = aLevel, Message = aMessage });
            }
        }

        // public
        public event EventHandler<TOAuthLogEventArgs> OnLog;

        public bool AuthorizeUsingRefreshToken(string aRefreshToken)
        {
            // ParseQueryString(string.Empty) gives an empty collection whose ToString url-encodes
            // its entries, which RequestAuthorization relies on.
            NameValueCollection data = HttpUtility.ParseQueryString(string.Empty);

            data["refresh_token"] = aRefreshToken;
            data["client_id"] = mClientConfigRecord.ClientId;
            data["client_secret"] = mClientConfigRecord.ClientSecret;
            data["grant_type"] = "refresh_token";

            return RequestAuthorization(data);
        }

        public string GetAuthorizationUrl()
        {
            UriBuilder ub = new UriBuilder(mServiceConfigRecord.AuthorizationUri);

            var _queryparams = HttpUtility.ParseQueryString(string.Empty);
            _queryparams["client_id"] = mClientConfigRecord.ClientId;
            _queryparams["redirect_uri"] = mServiceConfigRecord.RedirectUri;
            _queryparams["scope"] = mClientConfigRecord.Scope;
            _queryparams["response_type"] = "code";

            // Applied after the standard parameters, so an extra entry with the same key replaces
            // it; the dictionary must not be null.
            foreach (var _Item in mServiceConfigRecord.ExtraAuthorizationParams)
            {
                _queryparams[_Item.Key] = _Item.Value;
            }

            // Replaces any query already present in AuthorizationUri.
            ub.Query = _queryparams.ToString();

            return ub.Uri.ToString();
        }

        // make a call to this to get the access_token and automatically refresh them with refresh_token if needed
        public string GetAccessToken()
        {
            // Without an earlier successful GetRefreshToken or AuthorizeUsingRefreshToken this
            // returns an empty string; no first authorization is attempted here.
            if (IsAuthorized())
            {
                if (!mAuthorizationResult.IsExpired)
                {
                    return mAuthorizationResult.access_token;
                }
            
                // On failure mAuthorizationResult keeps the expired token, so each later call
                // tries the refresh again.
                if (AuthorizeUsingRefreshToken(mAuthorizationResult.refresh_token))
                {
                    return mAuthorizationResult.access_token;
                }
            }

            return "";
        }

        public string GetRefreshToken(string aAuthorizationCode)
        {
            NameValueCollection data = HttpUtility.ParseQueryString(string.Empty);
            data["code"] = aAuthorizationCode;
            data["client_id"] = mClientConfigRecord.ClientId;
            data["client_secret"] = mClientConfigRecord.ClientSecret;
            data["redirect_uri"] = mServiceConfigRecord.RedirectUri;
            data["grant_type"] = "authorization_code";

            if (RequestAuthorization(data))
            {
                // If the service sends no refresh token this is null even though the request
                // succeeded, because the code grant sends no refresh_token that could be copied
                // back.
                return mAuthorizationResult.refresh_token;
            }

            return null;
        }


        // Properties
        public TOAuthClientConfigRecord ClientConfigRecord
        {
            get { return mClientConfigRecord; }
            set { mClientConfigRecord = value; }
        }

        public TOAuthServiceConfigRecord ServiceConfigRecord
        {
            get { return mServiceConfigRecord; }
            set { mServiceConfigRecord = value; }
        }

        /// <summary>
        /// Read-only view of the last successful response; null before the first one.
        /// </summary>
        public TOAuthAuthorizationResult AuthorizationResult { get { return mAuthorizationResult; } }

    }

}
