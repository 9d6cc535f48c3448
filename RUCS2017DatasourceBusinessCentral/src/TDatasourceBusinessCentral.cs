/*
 * Imports Business Central contacts as datasource rows, one row per distinct phone number of each
 * contact. InitializeDatasource must run first: it parses the settings, gets an access token
 * (supplied, or exchanged from a refresh token) and loads the company list that the other methods
 * depend on. AddDatasourceRows is then called repeatedly and pages through each company's contacts
 * in turn, 100 per request, keeping its position in the cursor fields between calls. On a 401,
 * PerformHttpRequestBeforeRepeat renews the token and CopyRequest puts it on the repeated request.
 * The newest refresh token is stored in the registry, protected for the current user.
 */
using BravaLor.Datasource2;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace RUCS2017DatasourceBusinessCentral
{
    public class TDatasourceBusinessCentral : TDatasourceBase
    {
        // Registry
        private static byte[] cRegistryExtraPass = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 };
        /// <summary>
        /// Registry key under HKLM. Each integration stores its latest refresh token under
        /// IntegrationGuid, and the settings token it was exchanged from under IntegrationGuid plus
        /// " InitialRefreshToken".
        /// </summary>
        private const string cRegistryBase = @"SOFTWARE\BravaLor\Datasources\BusinessCentral";

        /// <summary>
        /// Page size for the contacts query: page n sends $top=100 and $skip=n*100, so page 2 asks
        /// for contacts 201 to 300.
        /// </summary>
        private const int cRequestLimit = 100;

        /// <summary>
        /// Bearer token for every Business Central request; it is replaced whenever
        /// GetAccessTokenFromRefreshToken succeeds.
        /// </summary>
        private string mAccessToken = "";

        private TBusinessCentralDatasourceSettings mSettings;
        /// <summary>
        /// Maps company id to company name and is filled by FillCompanies. Contacts are read per
        /// company in the dictionary's enumeration order, which stays fixed while no entries are
        /// added or removed.
        /// </summary>
        private Dictionary<string, string> mCompanies = new Dictionary<string, string>();
        /// <summary>
        /// Cursor shared by successive AddDatasourceRows calls. It holds the company being read,
        /// the number of contacts seen (including ones that yield no row), the next page within
        /// that company, and whether the last company has returned an empty page.
        /// </summary>
        private int mCompanyIndex = 0;
        private int mContactIndex = 0;
        private int mContactPage = 0;
        private bool mContactsDone = false;

        /// <summary>
        /// Fetches whole pages until aList holds at least aRequestSize rows or all contacts are
        /// read, then reports the contact count through aIndex and returns true while more remain.
        /// A page is never split, so the list can overshoot. For example, with an empty aList,
        /// aRequestSize 50 and a first page of 100 contacts with one phone each, it returns 100
        /// rows.
        /// </summary>
        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<String[]> aList)
        {
            try
            {
                while ((aList.Count < aRequestSize) && (!mContactsDone))
                {
                    AddDatasourceRowsContacts(aList);
                    this.FireProgressInfoEvent(TDatasourceStatusEnum.DownloadData, mContactIndex, aTotal);
                }
            }
            catch (Exception e)
            {
                // Any failure, including JSON parse errors and the exceptions from
                // AddDatasourceRowsContacts, marks the datasource failed and is rethrown with only
                // its message.
                this.FailReason = "Error querying contacts: " + e.Message;
                this.Failed = true;
                this.FireLogEvent(TDatasourceLogLevelEnum.Error, this.FailReason);
                throw new Exception(this.FailReason);
            }

            aIndex = mContactIndex;
            return !mContactsDone;
        }

        /// <summary>
        /// Requests one page of contacts for the current company and adds a row per distinct phone
        /// number. An empty or missing value array instead advances to the next company or ends the
        /// import. Example: a company with 250 contacts takes four requests (skip 0, 100 and 200
        /// return 100, 100 and 50; skip 300 returns none), and only that empty fourth page moves
        /// on.
        /// </summary>
        protected void AddDatasourceRowsContacts(List<string[]> aList)
        {
            string aCompanyId = mCompanies.ElementAt(mCompanyIndex).Key;
            string aCompanyName = mCompanies.ElementAt(mCompanyIndex).Value;
            // $skip is derived from mContactPage, which is why mContactPage goes back to 0
            // whenever the company changes.
            string aUrl = "https://api.businesscentral.dynamics.com/v2.0/production/api/v2.0/companies(" + aCompanyId + ")/contacts?$top=" + cRequestLimit.ToString() + "&$skip=" + (mContactPage * cRequestLimit).ToString();
            var aRequest = (HttpWebRequest)WebRequest.Create(aUrl);
            aRequest.Headers["Authorization"] = "Bearer " + mAccessToken;
            aRequest.Accept = "application/json";
            aRequest.Method = "GET";
            aRequest.Timeout = 60000;

            WebExceptionStatus responseStatus = WebExceptionStatus.Pending;
            HttpStatusCode? aResponseCode = null;
            string aResponseBody = null;

            // Unauthorized is the only status code passed to the base helper here, with a single
            // 5000 value; renewal on 401 is done by PerformHttpRequestBeforeRepeat and
            // CopyRequest.
            if (PerformHttpRequest(aRequest, new HttpStatusCode[] { HttpStatusCode.Unauthorized }, false, true, new int[] { 5000 }, ref responseStatus, ref aResponseCode, ref aResponseBody))
            {
                var aData = JObject.Parse(aResponseBody);
                JArray aValue = (JArray)aData["value"];
                // Only an empty page ends a company. A short page, such as 50 of 100, still
                // advances mContactPage and costs one more request.
                if ((aValue != null) && (aValue.Count > 0))
                {
                    foreach (var aObject in aValue)
                    {
                        var aContact = (JObject)aObject;
                        // Counted before the id and phone checks, so skipped contacts still
                        // advance progress and aIndex.
                        mContactIndex++;

                        string aGuid = (string)aContact["id"];
                        // Because this is a set, a contact whose phone and mobile numbers are
                        // equal gives one row. Two different numbers give two rows that share all
                        // other fields.
                        var aPhoneNumbers = new HashSet<string>();

                        string aPhoneNumber = (string)aContact["phoneNumber"];
                        if (!String.IsNullOrEmpty(aPhoneNumber))
                        {
                            aPhoneNumbers.Add(aPhoneNumber);
                        }

                        string aMobilePhoneNumber = (string)aContact["mobilePhoneNumber"];
                        if (!String.IsNullOrEmpty(aMobilePhoneNumber))
                        {
                            aPhoneNumbers.Add(aMobilePhoneNumber);
                        }

                        if (!String.IsNullOrEmpty(aGuid) && (aPhoneNumbers.Count > 0))
                        {
                            string aDisplayName = (string)aContact["displayName"] ?? "";
                            string aCompany = (string)aContact["companyName"] ?? "";
                            string aEmailAddress = (string)aContact["email"] ?? "";
                            // String concatenation treats a null line as empty, and Trim drops the
                            // joining space. So "Main St 1" with no second line stays "Main St 1",
                            // and two missing lines give "".
                            string aAddress = ((string)aContact["addressLine1"] + " " + (string)aContact["addressLine2"]).Trim();
                            string aCity = (string)aContact["city"] ?? "";
                            string aCountry = (string)aContact["country"] ?? "";
                            string aType = (string)aContact["type"] ?? "";

                            // Link that opens the contact record; the company name is URL encoded.
                            string aPopUpUri = "https://businesscentral.dynamics.com/?company=" + Uri.EscapeDataString(aCompanyName) + "&page=5050&dc=0&id=" + aGuid;

                            // Values must stay in the order of the fields declared in
                            // CreateDatasourceFields. Organization holds the contact's own
                            // companyName, while aCompanyName (the Business Central company)
                            // appears only in the link.
                            foreach (string aContactPhoneNumber in aPhoneNumbers)
                            {
                                var aRow = new List<string>();

                                aRow.Add(aContactPhoneNumber);
                                aRow.Add(aDisplayName);
                                aRow.Add(aCompany);
                                aRow.Add(aEmailAddress);
                                aRow.Add(aAddress);
                                aRow.Add(aCity);
                                aRow.Add(aCountry);
                                aRow.Add(aPopUpUri);
                                aRow.Add(aGuid);
                                aRow.Add(aType);                                

                                aList.Add(aRow.Select(d => d.Trim()).ToArray());
                            }
                        }
                    }

                    mContactPage++;
                }
                else
                {
                    // With three companies, an empty page at index 0 or 1 moves to the next
                    // company starting at page 0. An empty page at index 2 sets mContactsDone,
                    // which ends the AddDatasourceRows loop.
                    if (mCompanies.Count > (mCompanyIndex + 1))
                    {
                        mCompanyIndex++;
                        mContactPage = 0;
                    }
                    else
                        mContactsDone = true;
                }
            }
            else
            {
                // For an HTTP error status, a JSON body's error.message becomes the exception
                // text. A non-JSON body makes JObject.Parse throw its own parse error instead, and
                // JSON without a message falls through to the status-and-body text.
                if (responseStatus == WebExceptionStatus.ProtocolError && aResponseBody != null)
                {
                    JObject aErrorData = JObject.Parse(aResponseBody);
                    if (aErrorData != null)
                    {
                        JObject aErrorObject = (JObject)aErrorData["error"];
                        if (aErrorObject != null)
                        {
                            string aErrorMessage = (string)aErrorObject["message"];
                            if (!String.IsNullOrEmpty(aErrorMessage))
                                throw new Exception(aErrorMessage);                            
                        }
                    }

                    throw new Exception("[" + aResponseCode.ToString() + "] " + aResponseBody);
                }

                throw new Exception("Status=" + responseStatus.ToString() + ", ResponseCode=" + aResponseCode.ToString() + ", ResponseBody=" + aResponseBody);
            }
        }

        /// <summary>
        /// Declares the ten columns each contact row fills, in the same order as the values built
        /// in AddDatasourceRowsContacts.
        /// </summary>
        protected override void CreateDatasourceFields()
        {
            AddDatasourceField(new TDatasourceField() { Identifier = "Phone", FieldLabel = "Phone", FieldType = TDatasourceFieldTypeEnum.PhoneNumber, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "DisplayName", FieldLabel = "DisplayName", FieldType = TDatasourceFieldTypeEnum.Name, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "Organization", FieldLabel = "Organization", FieldType = TDatasourceFieldTypeEnum.Organization, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "Email", FieldLabel = "Email", FieldType = TDatasourceFieldTypeEnum.Email, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "Address", FieldLabel = "Address", FieldType = TDatasourceFieldTypeEnum.Address, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "City", FieldLabel = "City", FieldType = TDatasourceFieldTypeEnum.City, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "Country", FieldLabel = "Country", FieldType = TDatasourceFieldTypeEnum.Country, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "PopUpUri", FieldLabel = "PopUpUri", FieldType = TDatasourceFieldTypeEnum.Uri, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "Identifier", FieldLabel = "Identifier", FieldType = TDatasourceFieldTypeEnum.Custom, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "Type", FieldLabel = "Type", FieldType = TDatasourceFieldTypeEnum.Custom, Disabled = false });
        }

        /// <summary>
        /// Loads the companies from a single response into mCompanies, skipping entries without an
        /// id or name; a repeated id keeps the last name. No $top or $skip is sent. An empty or
        /// missing value array leaves mCompanies empty, which InitializeDatasource reports as "No
        /// companies found".
        /// </summary>
        protected void FillCompanies()
        {
            string aUrl = "https://api.businesscentral.dynamics.com/v2.0/production/api/v2.0/companies";
            var aRequest = (HttpWebRequest)WebRequest.Create(aUrl);
            aRequest.Headers["Authorization"] = "Bearer " + mAccessToken;
            aRequest.Accept = "application/json";
            aRequest.Method = "GET";
            aRequest.Timeout = 60000;

            WebExceptionStatus responseStatus = WebExceptionStatus.Pending;
            HttpStatusCode? aResponseCode = null;
            string aResponseBody = null;

            if (PerformHttpRequest(aRequest, new HttpStatusCode[] { HttpStatusCode.Unauthorized }, false, true, new int[] { 5000 }, ref responseStatus, ref aResponseCode, ref aResponseBody))
            {
                var aData = JObject.Parse(aResponseBody);
                JArray aValue = (JArray)aData["value"];
                if ((aValue != null) && (aValue.Count > 0))
                {
                    foreach (var aObject in aValue)
                    {
                        var aCompany = (JObject)aObject;

                        string aId = (string)aCompany["id"];
                        string aName = (string)aCompany["name"];
                        if (!String.IsNullOrEmpty(aId) && !String.IsNullOrEmpty(aName))
                        {
                            mCompanies[aId] = aName;
                        }
                    }
                }
            }
            else
            {
                if (responseStatus == WebExceptionStatus.ProtocolError)                
                    throw new Exception("Failed to request companies. HTTP Error " + aResponseCode.GetValueOrDefault().ToString() + " - " + aResponseBody);

                throw new Exception("Failed to request companies. Error " + responseStatus.ToString() + " - " + aResponseBody);
            }
        }

        /// <summary>
        /// Exchanges a refresh token for a new access token, stores the refresh token that comes
        /// back, and records which settings token the chain started from. Example: settings hold
        /// S1; after the first run the registry holds R2 with initial S1, so the next run sends R2.
        /// If the settings change to S3, it no longer matches S1 and S3 is sent.
        /// </summary>
        protected void GetAccessTokenFromRefreshToken()
        {
            string aRefreshToken = RegistryReadRefreshToken();
            string aInitialRefreshToken = RegistryReadInitialRefreshToken();
            // A missing or unreadable registry value reads as null and falls back to the settings
            // token. A null initial value likewise never equals a non-empty settings token, so
            // that token is used.
            if (String.IsNullOrEmpty(aRefreshToken))
            {
                aRefreshToken = mSettings.RefreshToken;
            }
            else
            {
                // Compare the refresh token saved in the registry with the initial one
                // If they differed, the initial one won (it was possible changed in the UI)
                if (!string.IsNullOrEmpty(mSettings.RefreshToken) && (aInitialRefreshToken != mSettings.RefreshToken))
                    aRefreshToken = mSettings.RefreshToken;
            }

            string aUrl = "https://login.microsoftonline.com/common/oauth2/v2.0/token";
            var aRequest = (HttpWebRequest)WebRequest.Create(aUrl);
            aRequest.Accept = "application/json";
            aRequest.ContentType = "application/x-www-form-urlencoded";
            aRequest.Method = "POST";
            aRequest.Timeout = 60000;

            // ParseQueryString on an empty string gives a collection whose ToString URL-encodes
            // each pair into the form body.
            var aParams = System.Web.HttpUtility.ParseQueryString(string.Empty);
            aParams.Add("grant_type", "refresh_token");
            aParams.Add("refresh_token", aRefreshToken);
            aParams.Add("client_id", "YOUR_CLIENT_ID");
            aParams.Add("client_secret", "YOUR_CLIENT_SECRET");

            string aBody = aParams.ToString();
            byte[] aBytes = Encoding.UTF8.GetBytes(aBody);
            // ContentLength must equal the UTF-8 byte count, and the body is written before
            // PerformHttpRequest runs.
            aRequest.ContentLength = aBytes.Length;

            using (var aStream = aRequest.GetRequestStream())
            {
                aStream.Write(aBytes, 0, aBytes.Length);
                aStream.Close();
            }

            WebExceptionStatus responseStatus = WebExceptionStatus.Pending;
            HttpStatusCode? aResponseCode = null;
            string aResponseBody = null;

            if (PerformHttpRequest(aRequest, new HttpStatusCode[] { }, false, true, new int[] { }, ref responseStatus, ref aResponseCode, ref aResponseBody))
            {
                var aResponse = JsonConvert.DeserializeObject<TBusinessCentralAccessTokenResponse>(aResponseBody);
                if (aResponse != null)
                {
                    // A reply without access_token leaves mAccessToken null, which
                    // InitializeDatasource reports as an error. A null refresh_token makes the
                    // registry write throw, and that is only logged. The initial value is
                    // rewritten with the current settings token so the next run can detect changed
                    // settings.
                    mAccessToken = aResponse.access_token;
                    RegistryWriteRefreshToken(aResponse.refresh_token);
                    RegistryWriteInitialRefreshToken(mSettings.RefreshToken);
                } 
            }
            else
            {
                if (responseStatus == WebExceptionStatus.ProtocolError)
                    throw new Exception("Failed to refresh token. HTTP Error " + aResponseCode.GetValueOrDefault().ToString() + " - " + aResponseBody);

                throw new Exception("Failed to refresh token. Error " + responseStatus.ToString() + " - " + aResponseBody);
            }
        }

        /// <summary>
        /// Sets up the state the other methods share: mSettings, mAccessToken and mCompanies.
        /// Throws on unparsable settings, a missing refresh token, an empty access token after
        /// setup, or no companies.
        /// </summary>
        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            FireLogEvent(TDatasourceLogLevelEnum.Info, "BusinessCentral initialize");

            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

            mSettings = JsonConvert.DeserializeObject<TBusinessCentralDatasourceSettings>(aJsonDatasourceSettings);
            if (mSettings == null)
                throw new ArgumentException("Invalid BusinessCentral settings.");
            // Required even when an access token is supplied, because a later 401 calls
            // GetAccessTokenFromRefreshToken.
            if (string.IsNullOrEmpty(mSettings.RefreshToken))
                throw new ArgumentNullException("RefreshToken");

            // A supplied access token skips renewal; if it has expired, the companies request gets
            // 401 and renews it then.
            if (!String.IsNullOrEmpty(mSettings.AccessToken))
            {
                mAccessToken = mSettings.AccessToken;
            }
            else
            {
                GetAccessTokenFromRefreshToken();
            }

            if (String.IsNullOrEmpty(mAccessToken))
                throw new Exception("Unable to retrieve access token");

            FillCompanies();

            if (mCompanies.Count < 1)
                throw new Exception("No companies found");
        }

        /// <summary>
        /// Only an HTTP 401 triggers renewal; other failures return true with nothing changed. If
        /// the renewal throws, the error is logged at Debug and false is returned instead.
        /// </summary>
        protected override bool PerformHttpRequestBeforeRepeat(WebExceptionStatus aResponseStatus, HttpStatusCode? aResponseCode, string aResponseBody)
        {
            try
            {
                if ((aResponseStatus == WebExceptionStatus.ProtocolError) && (aResponseCode == HttpStatusCode.Unauthorized))
                {
                    GetAccessTokenFromRefreshToken();
                }
                return true;
            }
            catch (Exception e)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Debug, "PerformHttpRequestBeforeRepeat failed. Error: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// A repeated request carries the access token that PerformHttpRequestBeforeRepeat renewed.
        /// </summary>
        protected override HttpWebRequest CopyRequest(HttpWebRequest aRequest)
        {
            HttpWebRequest aCopy = base.CopyRequest(aRequest);
            aCopy.Headers["Authorization"] = "Bearer " + mAccessToken;
            return aCopy;
        }

        /// <summary>
        /// Reads the settings token recorded at the last successful exchange. A missing value makes
        /// GetValue return null and ToString throw, and bad Base64 or undecryptable data also
        /// throws. Each of these is logged at Debug and returns null.
        /// </summary>
        protected string RegistryReadInitialRefreshToken()
        {
            try
            {
                FireLogEvent(TDatasourceLogLevelEnum.Debug, "Reading BusinessCentral initialrefreshtoken");

                string aRegistryProtectedData;
                using (RegistryKey aKeyProductBase = Registry.LocalMachine.CreateSubKey(cRegistryBase))
                {
                    aRegistryProtectedData = aKeyProductBase.GetValue(IntegrationGuid + " InitialRefreshToken").ToString();
                }
                byte[] aProtectedData = Convert.FromBase64String(aRegistryProtectedData);

                // Protected for the account that runs the import: no other account on this machine
                // can decrypt it.
                byte[] aUnprotectedData = TDatasourceSupport.UnprotectToken(aProtectedData, cRegistryExtraPass);

                // UTF-16, matching Encoding.Unicode in the write methods.
                return Encoding.Unicode.GetString(aUnprotectedData);
            }
            catch (Exception e)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Debug, "Unable to read BusinessCentral initialrefreshtoken. Error: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Same steps as RegistryReadInitialRefreshToken, for the value named by IntegrationGuid
        /// alone.
        /// </summary>
        protected string RegistryReadRefreshToken()
        {
            try
            {
                FireLogEvent(TDatasourceLogLevelEnum.Debug, "Reading BusinessCentral refreshtoken");

                string aRegistryProtectedData;
                using (RegistryKey aKeyProductBase = Registry.LocalMachine.CreateSubKey(cRegistryBase))
                {
                    aRegistryProtectedData = aKeyProductBase.GetValue(IntegrationGuid).ToString();
                }
                byte[] aProtectedData = Convert.FromBase64String(aRegistryProtectedData);

                byte[] aUnprotectedData = TDatasourceSupport.UnprotectToken(aProtectedData, cRegistryExtraPass);

                return Encoding.Unicode.GetString(aUnprotectedData);
            }
            catch (Exception e)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Debug, "Unable to read BusinessCentral refreshtoken. Error: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Protects the token with DPAPI for the current user, Base64-encodes it and stores it as a
        /// registry string. Failures such as no write access to HKLM or a null token are logged at
        /// Error and not rethrown, so the token exchange still counts as successful.
        /// </summary>
        protected void RegistryWriteInitialRefreshToken(string aRefreshToken)
        {
            try
            {
                FireLogEvent(TDatasourceLogLevelEnum.Debug, "Writing BusinessCentral initialrefreshtoken");

                byte[] aUnprotectedData = Encoding.Unicode.GetBytes(aRefreshToken);
                byte[] aProtectedData = System.Security.Cryptography.ProtectedData.Protect(aUnprotectedData, cRegistryExtraPass, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                string aRegistryProtectedData = Convert.ToBase64String(aProtectedData);

                using (RegistryKey aKeyProductBase = Registry.LocalMachine.CreateSubKey(cRegistryBase))
                {
                    aKeyProductBase.SetValue(IntegrationGuid + " InitialRefreshToken", aRegistryProtectedData);
                }
            }
            catch (Exception e)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Error, "Unable to write BusinessCentral refreshtoken. Error: " + e.Message);
            }
        }

        /// <summary>
        /// Same steps as RegistryWriteInitialRefreshToken, storing under IntegrationGuid; the read
        /// methods undo them in reverse order.
        /// </summary>
        protected void RegistryWriteRefreshToken(string aRefreshToken)
        {
            try
            {
                FireLogEvent(TDatasourceLogLevelEnum.Debug, "Writing BusinessCentral refreshtoken");

                byte[] aUnprotectedData = Encoding.Unicode.GetBytes(aRefreshToken);
                byte[] aProtectedData = System.Security.Cryptography.ProtectedData.Protect(aUnprotectedData, cRegistryExtraPass, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                string aRegistryProtectedData = Convert.ToBase64String(aProtectedData);

                using (RegistryKey aKeyProductBase = Registry.LocalMachine.CreateSubKey(cRegistryBase))
                {
                    aKeyProductBase.SetValue(IntegrationGuid, aRegistryProtectedData);
                }
            }
            catch (Exception e)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Error, "Unable to write BusinessCentral refreshtoken. Error: " + e.Message);
            }
        }
    }
}
