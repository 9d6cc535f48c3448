/*
 * Lets a connector start from the OAuth settings in its JSON, get a working access token, and keep
 * the refresh-token chain alive between runs by storing the newest refresh token in the registry.
 * InitializeDatasource deserializes the settings. It then either uses the given access token as is
 * or calls RefreshTokens. RefreshTokens picks a refresh token, hands it to the subclass's
 * GetTokens, and stores what that call leaves in mAccessToken and mRefreshToken. Two registry
 * values are kept per integration: the latest refresh token, and the settings token the chain
 * started from, so a changed settings token can be noticed. Reads return null on any error and
 * writes only log, so a registry problem alone never stops the token flow.
 */
using Newtonsoft.Json;
using System;
using System.Text;

namespace BravaLor.Datasource2
{
    /// <summary>
    /// Base for connectors whose settings carry an OAuth refresh token. The latest refresh token is
    /// kept per integration in the registry, encrypted with DPAPI for the account that runs the
    /// import, so no other account on this machine can read it back.
    /// </summary>
    public abstract class TDatasourceBaseOAuth : TDatasourceBase
    {
        /// <summary>
        /// Filled only by InitializeDatasource; RefreshTokens dereferences it, so RefreshTokens
        /// must not run before initialization.
        /// </summary>
        private OAuthSettings mOAuthSettings = null;

        /// <summary>
        /// GetTokens in a subclass must set both fields; RefreshTokens checks these fields after
        /// the call rather than the string GetTokens returns.
        /// </summary>
        protected string mAccessToken = "";
        protected string mRefreshToken = "";

        /// <summary>
        /// Passed as entropy to every Protect and Unprotect call here, so a read only succeeds on
        /// data written with these same bytes.
        /// </summary>
        private static readonly byte[] cRegistryExtraPass = { 0, 0, 0, 0, 0, 0, 0, 0 };
        private const string cRegistryBase = @"SOFTWARE\BravaLor\Datasources\";

        private class OAuthSettings
        {
            public string AccessToken { get; set; }
            public string RefreshToken { get; set; }
        }

        /// <summary>
        /// Used in log texts, error texts and as the last segment of the registry key path, so a
        /// connector must return the same caption on every run or its stored tokens are no longer
        /// found.
        /// </summary>
        protected abstract string DatasourceCaption();

        /// <summary>
        /// Normally this should only be called if the access token is no longer valid. It will refresh the access_token with the refresh_token.
        /// </summary>
        protected abstract string GetTokens(string aRefreshToken);

        /// <summary>
        /// See if there is a refreshtoken stored somewhere and update the accesstoken and refreshtoken settings
        /// </summary>
        protected void RefreshTokens()
        {
            // Both reads yield null when the value is missing or cannot be decrypted, and the
            // checks below treat null like empty.
            string _StoredRefreshToken = RegistryReadRefreshToken();
            string _StoredInitialRefreshToken = RegistryReadInitialRefreshToken();

            string _CurrentRefreshToken;

            if (string.IsNullOrEmpty(_StoredRefreshToken))
            {
                _CurrentRefreshToken = mOAuthSettings.RefreshToken;
                // The settings token starts the chain, so it is recorded as the initial one.
                _StoredInitialRefreshToken = "";
            }
            else
            {
                // Example: the settings hold B while the registry's initial token is A, and its
                // latest token was derived from A. Since A != B, B is used and the initial record
                // is cleared, so B is written as the new initial token after a successful refresh.
                // A null initial token also differs from the settings and takes this branch.
                if (_StoredInitialRefreshToken != mOAuthSettings.RefreshToken)
                {
                    // if another refreshtoken is provided in the settings, make sure to use that if the registry is wiped (tested several times)
                    _CurrentRefreshToken = mOAuthSettings.RefreshToken;
                    _StoredInitialRefreshToken = "";
                }
                else
                {
                    // The settings token is unchanged since the chain started, so the newest
                    // rotated token from the registry is used instead of the settings token.
                    _CurrentRefreshToken = _StoredRefreshToken;
                }
            }

            // Success is judged afterwards by mAccessToken and mRefreshToken, not by the returned
            // string.
            GetTokens(_CurrentRefreshToken);

            if (string.IsNullOrEmpty(mAccessToken))
            {
                FireLogEvent(TDatasourceLogLevelEnum.Warning, $"{DatasourceCaption()} GetAccessTokenFromRefreshToken() returned no accesstoken");
                throw new Exception("Token query returned no access token");
            }

            if (string.IsNullOrEmpty(mRefreshToken))
            {
                FireLogEvent(TDatasourceLogLevelEnum.Warning, $"{DatasourceCaption()} GetAccessTokenFromRefreshToken() returned no refreshtoken");
                throw new Exception("Token query returned no refresh token");
            }

            // Stored before the initial token so the next run continues from the rotated token; a
            // failed write is only logged and initialization goes on.
            RegistryWriteRefreshToken(mRefreshToken);

            // never overwrite the intitialrefreshtoken, unles it no longer exists in registry
            if (string.IsNullOrEmpty(_StoredInitialRefreshToken))
            {
                // Records the settings token, not mRefreshToken, because the next run compares the
                // registry's initial token against what the settings still contain.
                RegistryWriteInitialRefreshToken(mOAuthSettings.RefreshToken);
            }
        }
    
        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

            // Only AccessToken and RefreshToken are read from the settings JSON; a JSON literal
            // null yields null and leads to the ArgumentException below.
            mOAuthSettings = JsonConvert.DeserializeObject<OAuthSettings>(aJsonDatasourceSettings);
            if (mOAuthSettings == null)
            {
                throw new ArgumentException("Invalid " + DatasourceCaption() + " OAuth settings.");
            }
            // A refresh token is required even when an access token is supplied.
            if (string.IsNullOrEmpty(mOAuthSettings.RefreshToken))
            {
                throw new ArgumentNullException("RefreshToken");
            }

            // A supplied access token is used as is, with no expiry check, no refresh and no
            // registry access.
            if (!string.IsNullOrEmpty(mOAuthSettings.AccessToken))
            {
                mAccessToken = mOAuthSettings.AccessToken;
            }
            else
            {
                RefreshTokens();
            }

            if (string.IsNullOrEmpty(mAccessToken))
            {
                throw new Exception("Unable to retrieve access token");
            }
        }


        protected string RegistryBase()
        {
            // Gives HKLM\SOFTWARE\BravaLor\Datasources\<caption>. Each integration then has its
            // own value name under that key.
            return cRegistryBase + DatasourceCaption();
        }


        protected string RegistryReadInitialRefreshToken()
        {
            try
            {
                FireLogEvent(TDatasourceLogLevelEnum.Trace, "Reading " + DatasourceCaption() + " initialrefreshtoken");

                // CreateSubKey creates the key if it is absent, so even a read can create an empty
                // key. A missing value makes GetValue return null, and the ToString call then
                // throws into the catch.
                using (var _RegistryKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(RegistryBase()))
                {
                    // The value name is the integration guid followed by " InitialRefreshToken",
                    // next to the plain-guid value that holds the latest token.
                    var _RegValue = _RegistryKey.GetValue(IntegrationGuid + " InitialRefreshToken");
                    byte[] protectedData = Convert.FromBase64String(_RegValue.ToString());
                    byte[] decodedArray = TDatasourceSupport.UnprotectToken(protectedData, cRegistryExtraPass);
                    // UTF-16 (Encoding.Unicode) matches the write methods; any other encoding
                    // would garble the token.
                    return Encoding.Unicode.GetString(decodedArray);
                }
            }
            catch (Exception e)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Trace, "Unable to read " + DatasourceCaption() + " initialrefreshtoken. Error: " + e.Message);
                // Returning null instead of throwing sends a first run with no stored tokens
                // through the settings-token branch of RefreshTokens.
                return null;
            }
        }


        protected string RegistryReadRefreshToken()
        {
            try
            {
                FireLogEvent(TDatasourceLogLevelEnum.Trace, "Reading " + DatasourceCaption() + " refreshtoken");

                using (var _RegistryKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(RegistryBase()))
                {
                    var _RegValue = _RegistryKey.GetValue(IntegrationGuid);
                    byte[] protectedData = Convert.FromBase64String(_RegValue.ToString());
                    byte[] decodedArray = TDatasourceSupport.UnprotectToken(protectedData, cRegistryExtraPass);
                    return Encoding.Unicode.GetString(decodedArray);
                }
            }
            catch (Exception e)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Trace, "Unable to read teamleader " + DatasourceCaption() + ". Error: " + e.Message);
                return null;
            }
        }


        protected void RegistryWriteInitialRefreshToken(string aRefreshToken)
        {
            try
            {
                FireLogEvent(TDatasourceLogLevelEnum.Trace, "Writing " + DatasourceCaption() + " initialrefreshtoken");

                byte[] array = Encoding.Unicode.GetBytes(aRefreshToken);
                // CurrentUser scope ties the ciphertext to the account running this code;
                // UnprotectToken tries that scope first and machine scope second.
                byte[] protectedData = System.Security.Cryptography.ProtectedData.Protect(array, cRegistryExtraPass, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                var encryptedValue = Convert.ToBase64String(protectedData);

                using (var _RegistryKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(RegistryBase()))
                {
                    // Stored as Base64 text, which the read side turns back into bytes with
                    // FromBase64String before decrypting.
                    _RegistryKey.SetValue(IntegrationGuid + " InitialRefreshToken", encryptedValue);
                }
            }
            catch (Exception e)
            {
                // Logged at Error and swallowed; the caller continues with tokens held only in
                // memory.
                FireLogEvent(TDatasourceLogLevelEnum.Error, "Unable to write " + DatasourceCaption() + " refreshtoken. Error: " + e.Message);
            }
        }


        protected void RegistryWriteRefreshToken(string aRefreshToken)
        {
            try
            {
                FireLogEvent(TDatasourceLogLevelEnum.Trace, "Writing " + DatasourceCaption() + " refreshtoken");

                byte[] array = Encoding.Unicode.GetBytes(aRefreshToken);
                byte[] protectedData = System.Security.Cryptography.ProtectedData.Protect(array, cRegistryExtraPass, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                var encryptedValue = Convert.ToBase64String(protectedData);

                using (var _RegistryKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(RegistryBase()))
                {
                    // The plain guid value name holds the latest token and is overwritten at each
                    // successful refresh.
                    _RegistryKey.SetValue(IntegrationGuid, encryptedValue);
                }
            }
            catch (Exception e)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Error, "Unable to write " + DatasourceCaption() + " refreshtoken. Error: " + e.Message);
            }
        }

    }

}
