/*
 * Pulls organizations and persons from a remote CRM REST API, one selected division after another,
 * and turns them into flat string rows for the datasource base class, one row per phone number.
 * The base calls AddDatasourceRows repeatedly, and it resumes where it stopped using per-division
 * paging URLs, done flags and running counters held in fields. Each page request first goes
 * through UpdateAccessToken, which takes OAuth tokens from memory, from the settings JSON or from
 * per-integration registry values, and renews them when they are within ten seconds of expiry. A
 * 401 during a request renews the token in PerformHttpRequestBeforeRepeat, and CopyRequest puts
 * the new bearer header on the retried request. InitializeDatasource must run first to fill the
 * server table and settings, and ValidateGetDataRequest then splits the division list that paging
 * walks through.
 */
using BravaLor.Datasource2;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RUCS2017;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;

namespace RUCS2017DatasourceExactOnline2022
{
    public class TDatasourceExactOnline : TDatasourceBase
    {
        /// <summary>
        /// Registry key under the local-machine hive that holds the tokens of every integration;
        /// each value name is prefixed with IntegrationGuid so integrations don't overwrite each
        /// other.
        /// </summary>
        private const string cTokensRegistryKey = @"SOFTWARE\BravaLor\Datasources\ExactOnline";

        /// <summary>
        /// Fixed server table filled by InitializeDatasource; a settings ServerUrl is accepted only
        /// when it equals one entry's ServerUrl under ordinal string equality.
        /// </summary>
        private List<ExactOnlineServer> mServers = new List<ExactOnlineServer>();
        /// <summary>
        /// Deserialized from the JSON passed to InitializeDatasource; ValidateGetDataRequest
        /// rejects it while it is still null.
        /// </summary>
        private ExactOnlineDatasourceSettings mSettings;
        /// <summary>
        /// Set by ValidateGetDataRequest to the server whose URL matches the settings; staying null
        /// there is what makes validation fail.
        /// </summary>
        private ExactOnlineServer mSelectedServer = null;
        /// <summary>
        /// Division codes split from the Divisions setting and visited in order through
        /// mDivisionIndex; empty until ValidateGetDataRequest runs.
        /// </summary>
        private string[] mSelectedDivisions = new string[] { };

        /// <summary>
        /// An empty or null token makes UpdateAccessToken fall back to the settings or the
        /// registry, and an expiry of DateTime.MinValue always counts as expired.
        /// </summary>
        private string mAccessToken = "";
        private DateTime mAccessTokenExpires = DateTime.MinValue;
        /// <summary>
        /// Replaced by the refresh_token of each successful refresh response, so the stored value
        /// is always the latest one received.
        /// </summary>
        private string mRefreshToken = "";

        /// <summary>
        /// Accounts paging for the current division: an empty next URL means the first-page URL is
        /// built next, and the done flag marks the last page read. The found counter is never
        /// reset, so it totals account rows over all divisions.
        /// </summary>
        private string mAccountsNextUrl = "";
        private bool mAccountsDone = false;
        private int mAccountsFound = 0;

        /// <summary>
        /// Same paging state for contacts; the counter counts rows, which is one per distinct phone
        /// rather than one per contact.
        /// </summary>
        private string mContactsNextUrl = "";
        private bool mContactsDone = false;
        private int mContactsFound = 0;

        /// <summary>
        /// Index into mSelectedDivisions. Once the last division's accounts and contacts are both
        /// exhausted, mDivisionsDone turns true and AddDatasourceRows adds nothing more.
        /// </summary>
        private int mDivisionIndex = 0;
        private bool mDivisionsDone = false;

        /// <summary>
        /// Fills aList up to aRequestSize rows from the current division, accounts first and then
        /// contacts, and returns true while more may follow. Moving to the next division happens
        /// only at the start of a call, so a call that finishes a division can return fewer rows
        /// than requested. With divisions "101" and "202", calls read 101's accounts, then its
        /// contacts, then advance to index 1 and reset both URLs and flags. After 202 is done, one
        /// further call sets mDivisionsDone and returns false.
        /// </summary>
        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            if (mAccountsDone && mContactsDone)
            {
                // Length - 1 keeps the index in range; when no division remains the done flags
                // stay set, so later calls skip both loops.
                if (mDivisionIndex < mSelectedDivisions.Length - 1)
                {
                    mDivisionIndex += 1;
                    mAccountsNextUrl = "";
                    mAccountsDone = false;
                    mContactsNextUrl = "";
                    mContactsDone = false;
                }
                else
                {
                    mDivisionsDone = true;
                }
            }

            if (!mDivisionsDone)
            {
                // Query accounts (organizations)...
                try
                {
                    // A page can add more or fewer rows than the gap left (an account without a
                    // phone adds none), so the count is checked again after each page; rows past
                    // aRequestSize stay in aList.
                    while ((aList.Count < aRequestSize) && !mAccountsDone)
                    {
                        AddDatasourceRowsAccounts(aList);
                        // Progress reports the running total over all divisions, not only this
                        // call's rows.
                        FireProgressInfoEvent(TDatasourceStatusEnum.DownloadData, mAccountsFound + mContactsFound, aTotal);
                    }
                }
                catch (Exception e)
                {
                    // Logs and rethrows with the entity named and the inner exception's message
                    // appended, so the log and the exception text match.
                    string reason = "Error querying Accounts: " + e.Message + ". " + (e.InnerException == null ? "" : e.InnerException.Message);
                    FireLogEvent(TDatasourceLogLevelEnum.Error, reason);
                    throw new Exception(reason);
                }

                // Query contacts (persons)...
                try
                {
                    // Runs only once accounts are done, since the accounts loop otherwise stops
                    // only because aList is full, which also keeps this loop from starting.
                    while ((aList.Count < aRequestSize) && !mContactsDone)
                    {
                        AddDatasourceRowsContacts(aList);
                        FireProgressInfoEvent(TDatasourceStatusEnum.DownloadData, mAccountsFound + mContactsFound, aTotal);
                    }
                }
                catch (Exception e)
                {
                    string reason = "Error querying Contacts: " + e.Message + ". " + (e.InnerException == null ? "" : e.InnerException.Message);
                    FireLogEvent(TDatasourceLogLevelEnum.Error, reason);
                    throw new Exception(reason);
                }
            }
            // aIndex becomes the running number of produced rows over all divisions, handed back
            // to the caller through the ref.
            aIndex = mAccountsFound + mContactsFound;
            // A call that has just exhausted the last division still returns true; only the next
            // call, after the advance at the top, returns false.
            return !mDivisionsDone;
        }

        /// <summary>
        /// Reads one page of accounts for the current division, adds a row for each account with
        /// both an ID and a phone, and moves mAccountsNextUrl to the next page or marks accounts
        /// done. Failures come out as exceptions, which AddDatasourceRows wraps, so the result is
        /// true whenever the method returns.
        /// </summary>
        protected bool AddDatasourceRowsAccounts(List<string[]> aList)
        {
            string error = "";
            // Checking the token before every page keeps long imports going across token
            // lifetimes; a failed refresh throws its error text.
            if (!UpdateAccessToken(ref error))
            {
                FireLogEvent(TDatasourceLogLevelEnum.Error, "Failed to update access token");
                throw new Exception(error);
            }

            // First request (no NextLink url) retrieves item as per $top value and returns a NextLink url through __next only when there 
            // are additional items available. The returned url can be used to retrieve the next items. The last item doesn't return a 
            // NextLink url. So max $top+1 records can be returned at a time.

            if (string.IsNullOrEmpty(mAccountsNextUrl))
            {
                // First-page URL scoped by the current division code, selecting only the columns
                // the row needs; later pages use the __next URL stored below.
                mAccountsNextUrl = mSettings.ServerUrl + "/api/v1/" + mSelectedDivisions[mDivisionIndex] + "/bulk/crm/Accounts?$select=AddressLine1,AddressLine2,AddressLine3,City,Country,ID,Name,Phone";
            }

            // The header carries the token current at this point; if a 401 causes a retry,
            // CopyRequest sets the renewed token on the repeated request.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(mAccountsNextUrl);
            request.Headers.Add("Authorization", "Bearer " + mAccessToken);
            request.Accept = "application/json";

            WebExceptionStatus responseStatus = WebExceptionStatus.Pending;
            HttpStatusCode? responseCode = null;
            string responseBody = null;
            // A 401 is treated as repeatable. PerformHttpRequestBeforeRepeat refreshes the token
            // before the retry, which carries the new bearer header.
            if (PerformHttpRequest(request, new HttpStatusCode[] { HttpStatusCode.Unauthorized }, false, false, new int[] { 1000 }, ref responseStatus, ref responseCode, ref responseBody))
            {
                // The body is expected to hold an object d with a results array and an optional
                // __next; a body without d fails with a null reference below, which surfaces as an
                // accounts error.
                JObject responseObject = JObject.Parse(responseBody);

                // The next URL is stored before rows are processed, so a page with no usable rows
                // still moves paging forward.
                if (responseObject["d"]["__next"] != null)
                {
                    mAccountsNextUrl = (string)responseObject["d"]["__next"];
                }
                else
                {
                    mAccountsNextUrl = "";
                    mAccountsDone = true;
                }

                JToken responseResults = responseObject["d"]["results"];
                foreach (var accountItem in responseResults)
                {
                    string id = (string)accountItem["ID"];
                    string phone = (string)accountItem["Phone"];
                    // Accounts missing an ID or a phone produce no row and don't count in
                    // mAccountsFound.
                    if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(phone))
                    {
                        var itemRow = new List<string>();

                        // Columns follow CreateDatasourceFields: phone, empty person name, the
                        // account name as organization, empty email, address, city, country and a
                        // card link.
                        itemRow.Add(phone);
                        itemRow.Add("");
                        itemRow.Add((string)accountItem["Name"] ?? "");

                        itemRow.Add("");
                        itemRow.Add(AddressLineAccount((string)accountItem["AddressLine1"] ?? "", (string)accountItem["AddressLine2"] ?? "", (string)accountItem["AddressLine3"] ?? ""));
                        itemRow.Add((string)accountItem["City"] ?? "");
                        itemRow.Add((string)accountItem["Country"] ?? "");
                        // The card link carries both the account ID and the division code, so it
                        // points into the division the record came from.
                        itemRow.Add(mSettings.ServerUrl + "/docs/CrmAccountCard.aspx?Id=" + id + "&_Division_=" + mSelectedDivisions[mDivisionIndex]);

                        // Every value is trimmed; the ?? "" fallbacks above keep Trim from meeting
                        // a null.
                        aList.Add(itemRow.Select(d => d.Trim()).ToArray());

                        mAccountsFound++;
                    }
                }
            }
            else
            {
                // No HTTP status means the failure happened below HTTP and is described by the
                // WebExceptionStatus; otherwise the message carries the status code and the
                // response body.
                if (responseCode == null)
                    throw new Exception("AddDatasourceRowsAccounts HTTP " + responseStatus.ToString() + " error");
                else
                    throw new Exception("AddDatasourceRowsAccounts HTTP protocol error " + responseCode.ToString() + ". " + responseBody);
            }

            return true;
        }

        /// <summary>
        /// Same paging as AddDatasourceRowsAccounts, but a contact with an ID yields one row for
        /// each distinct non-empty value among its four phone fields.
        /// </summary>
        protected bool AddDatasourceRowsContacts(List<string[]> aList)
        {
            string error = "";
            // Unlike the accounts path, this throws without logging first; AddDatasourceRows still
            // logs the wrapped message.
            if (!UpdateAccessToken(ref error))
            {
                throw new Exception(error);
            }

            // First request (no NextLink url) retrieves item as per $top value and returns a NextLink url through __next only when there 
            // are additional items available. The returned url can be used to retrieve the next items. The last item doesn't return a 
            // NextLink url. So max $top+1 records can be returned at a time.
            if (string.IsNullOrEmpty(mContactsNextUrl))
            {
                // The address comes as street, number and suffix parts plus a second line, which
                // AddressLineContact joins later.
                mContactsNextUrl = mSettings.ServerUrl + "/api/v1/" + mSelectedDivisions[mDivisionIndex] + "/bulk/crm/Contacts?$select=AccountName,AddressLine2,AddressStreet,AddressStreetNumber,AddressStreetNumberSuffix,BusinessMobile,BusinessPhone,City,Country,Email,FullName,ID,Mobile,Phone";
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(mContactsNextUrl);
            request.Headers.Add("Authorization", "Bearer " + mAccessToken);
            request.Accept = "application/json";

            WebExceptionStatus responseStatus = WebExceptionStatus.Pending;
            HttpStatusCode? responseCode = null;
            string responseBody = null;
            if (PerformHttpRequest(request, new HttpStatusCode[] { HttpStatusCode.Unauthorized }, false, false, new int[] { 1000 }, ref responseStatus, ref responseCode, ref responseBody))
            {
                JObject responseObject = JObject.Parse(responseBody);

                if (responseObject["d"]["__next"] != null)
                {
                    mContactsNextUrl = (string)responseObject["d"]["__next"];
                }
                else
                {
                    mContactsNextUrl = "";
                    mContactsDone = true;
                }

                JToken responseResults = responseObject["d"]["results"];
                foreach (var contactItem in responseResults)
                {
                    string id = (string)contactItem["ID"];
                    if (!string.IsNullOrEmpty(id))
                    {
                        // The HashSet drops duplicates before rows are built: with Mobile and
                        // BusinessMobile both "0612" and the other two empty, one row for "0612"
                        // comes out. Null and empty entries are skipped in the loop below.
                        var phones = new HashSet<string>();
                        phones.Add((string)contactItem["BusinessMobile"]);
                        phones.Add((string)contactItem["BusinessPhone"]);
                        phones.Add((string)contactItem["Mobile"]);
                        phones.Add((string)contactItem["Phone"]);

                        foreach (var phone in phones)
                        {
                            if (!string.IsNullOrEmpty(phone))
                            {
                                var itemRow = new List<string>();

                                itemRow.Add(phone);
                                // Person rows fill name, organization and email, which account
                                // rows leave empty or use differently.
                                itemRow.Add((string)contactItem["FullName"] ?? "");
                                itemRow.Add((string)contactItem["AccountName"] ?? "");
                                itemRow.Add((string)contactItem["Email"] ?? "");
                                itemRow.Add(AddressLineContact(
                                    (string)contactItem["AddressStreet"] ?? "",
                                    (string)contactItem["AddressStreetNumber"] ?? "",
                                    (string)contactItem["AddressStreetNumberSuffix"] ?? "",
                                    (string)contactItem["AddressLine2"] ?? "")
                                    );
                                itemRow.Add((string)contactItem["City"] ?? "");
                                itemRow.Add((string)contactItem["Country"] ?? "");
                                // Every phone row of the same contact gets the same card link,
                                // built from the contact ID and the current division code.
                                itemRow.Add(mSettings.ServerUrl + "/docs/CrmContactCard.aspx?Id=" + (string)contactItem["ID"] + "&_Division_=" + mSelectedDivisions[mDivisionIndex]);

                                aList.Add(itemRow.Select(d => d.Trim()).ToArray());

                                mContactsFound++;
                            }
                        }
                    }
                }
            }
            else
            {
                if (responseCode == null)
                    throw new Exception("AddDatasourceRowsContacts HTTP " + responseStatus.ToString() + " error");
                else
                    throw new Exception("AddDatasourceRowsContacts HTTP protocol error " + responseCode.ToString() + ". " + responseBody);
            }

            return true;
        }

        /// <summary>
        /// Joins the three lines with single spaces and trims the ends: "Main 1", "Floor 2" and ""
        /// give "Main 1 Floor 2", and three empty lines give "".
        /// </summary>
        protected string AddressLineAccount(string aAddressLine1, string aAddressLine2, string aAddressLine3)
        {
            return (aAddressLine1 + " " + aAddressLine2 + " " + aAddressLine3).Trim();
        }

        /// <summary>
        /// Street, number and suffix come first, with number and suffix joined without a space,
        /// then the second line: "Main", "12", "a", "Flat 3" give "Main 12a Flat 3". With no street
        /// only the second line is returned; the row builder trims it later.
        /// </summary>
        protected string AddressLineContact(string aStreet, string aStreetNumber, string aStreetNumberSuffix, string aAddressLine2)
        {
            if (!string.IsNullOrEmpty(aStreet))
            {
                string result = (aStreet + " " + aStreetNumber + aStreetNumberSuffix).Trim();
                if (!string.IsNullOrEmpty(aAddressLine2))
                {
                    result += " " + aAddressLine2;
                }
                return result;
            }
            else
            {
                return aAddressLine2;
            }
        }

        /// <summary>
        /// Declares the eight columns in the order both row builders fill their arrays, so adding
        /// or moving a field needs the same change in AddDatasourceRowsAccounts and
        /// AddDatasourceRowsContacts.
        /// </summary>
        protected override void CreateDatasourceFields()
        {
            AddDatasourceField(
                new TDatasourceField
                {
                    Identifier = "Phone",
                    FieldLabel = "Phone",
                    FieldType = TDatasourceFieldTypeEnum.PhoneNumber,
                    Disabled = false
                });

            AddDatasourceField(
                new TDatasourceField
                {
                    Identifier = "Name",
                    FieldLabel = "Name",
                    FieldType = TDatasourceFieldTypeEnum.Name,
                    Disabled = false
                });

            AddDatasourceField(
                new TDatasourceField
                {
                    Identifier = "Organization",
                    FieldLabel = "Organization",
                    FieldType = TDatasourceFieldTypeEnum.Organization,
                    Disabled = false
                });

            AddDatasourceField(
                new TDatasourceField
                {
                    Identifier = "Email",
                    FieldLabel = "Email",
                    FieldType = TDatasourceFieldTypeEnum.Email,
                    Disabled = false
                });

            AddDatasourceField(
                new TDatasourceField
                {
                    Identifier = "Address",
                    FieldLabel = "Address",
                    FieldType = TDatasourceFieldTypeEnum.Address,
                    Disabled = false
                });

            AddDatasourceField(
                new TDatasourceField
                {
                    Identifier = "City",
                    FieldLabel = "City",
                    FieldType = TDatasourceFieldTypeEnum.City,
                    Disabled = false
                });

            AddDatasourceField(
                new TDatasourceField
                {
                    Identifier = "Country",
                    FieldLabel = "Country",
                    FieldType = TDatasourceFieldTypeEnum.Country,
                    Disabled = false
                });

            // Receives the account or contact card link built for each row.
            AddDatasourceField(
                new TDatasourceField
                {
                    Identifier = "PopUpUri",
                    FieldLabel = "PopUpUri",
                    FieldType = TDatasourceFieldTypeEnum.Uri,
                    Disabled = false
                });

        }

        /// <summary>
        /// "Servers" returns the server table as is, while "Divisions" calls the API and can throw
        /// on token or HTTP failure. Any other key returns a message string instead of throwing.
        /// </summary>
        protected override object DatasourceGetInfo(string aInfo)
        {
            switch (aInfo)
            {
                case "Servers":
                    // A deferred LINQ projection, so mServers is read when the caller enumerates
                    // the result, not when this returns.
                    return from s in mServers
                           select new
                           {
                               Country = s.Country,
                               ServerUrl = s.ServerUrl,
                               ClientId = s.ClientId,
                               ClientSecret = s.ClientSecret,
                               RedirectUri = s.RedirectUri
                           };

                case "Divisions":
                    return GetDivisions();

                default:
                    return "Unknown GetInfo request.";
            }
        }

        /// <summary>
        /// Exchanges a refresh token for a new access token at the token endpoint of the settings
        /// server. The fields change only on success, and other failures return false with aError
        /// set. Exceptions from writing the request body are not caught here.
        /// </summary>
        protected bool GetAccessTokenFromRefreshToken(string aRefreshToken, ref string aError)
        {
            if (string.IsNullOrEmpty(aRefreshToken))
            {
                aError = "Missing refreshtoken";
                return false;
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(mSettings.ServerUrl + "/api/oauth2/token");
            request.ContentType = "application/x-www-form-urlencoded";
            request.Method = "POST";
            request.Timeout = 60000;

            // The refresh is signed with the client registered for the settings' server.
            ExactOnlineServer server = mServers.Find(s => s.ServerUrl == mSettings.ServerUrl);
            // A settings URL outside the server table fails here, before any data is sent.
            if (server == null)
            {
                aError = "Invalid ServerUrl: " + mSettings.ServerUrl;
                return false;
            }

            // ParseQueryString on an empty string gives a collection whose ToString writes
            // URL-encoded name=value pairs joined by &, which is the form body the content type
            // announces.
            NameValueCollection parameters = HttpUtility.ParseQueryString(string.Empty);
            parameters["client_id"] = server.ClientId;
            parameters["client_secret"] = server.ClientSecret;
            parameters["grant_type"] = "refresh_token";
            parameters["refresh_token"] = aRefreshToken;

            // Encoded without a byte order mark, so the body starts directly with the first pair;
            // ContentLength has to be set before the request stream is opened.
            byte[] postContent = new UTF8Encoding(false).GetBytes(parameters.ToString());
            request.ContentLength = postContent.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(postContent, 0, postContent.Length);
                stream.Close();
            }

            WebExceptionStatus responseStatus = WebExceptionStatus.Pending;
            HttpStatusCode? responseCode = null;
            string responseBody = null;
            // No status is listed as repeatable, so a failed refresh is not retried through
            // PerformHttpRequestBeforeRepeat, which itself calls this method.
            if (PerformHttpRequest(request, new HttpStatusCode[] { }, false, false, new int[] { }, ref responseStatus, ref responseCode, ref responseBody))
            {
                try
                {
                    ExactOnlineAccessTokenResponse result = JsonConvert.DeserializeObject<ExactOnlineAccessTokenResponse>(responseBody ?? "");
                    if (result != null)
                    {
                        mAccessToken = result.access_token;
                        // expires_in is in seconds from now, so "600" sets the expiry ten minutes
                        // after this line on the local clock; a non-numeric value throws into the
                        // catch below.
                        mAccessTokenExpires = DateTime.Now.AddSeconds(int.Parse(result.expires_in));
                        mRefreshToken = result.refresh_token;
                        return true;
                    }
                    else
                    {
                        FireLogEvent(TDatasourceLogLevelEnum.Error, "Failed to parse GetAccessTokenFromRefreshToken response. Response=" + responseBody);
                        aError = "Failed to retrieve valid access token";
                        return false;
                    }
                }
                catch (Exception e)
                {
                    FireLogEvent(TDatasourceLogLevelEnum.Error, "Error parsing GetAccessTokenFromRefreshToken response. Error=" + e.Message);
                    aError = e.Message;
                    return false;
                }
            }
            else
            {
                FireLogEvent(TDatasourceLogLevelEnum.Error, "Error in GetAccessTokenFromRefreshToken request. Response=" + responseBody + ". Status=" + responseStatus.ToString());
                // The error text is the response body when there is one, otherwise the name of the
                // transport status.
                aError = string.IsNullOrEmpty(responseBody) ? responseStatus.ToString() : responseBody;
                return false;
            }
        }

        /// <summary>
        /// Asks the API for the user's current division, which GetDivisions needs to scope its
        /// listing. It sends mAccessToken as it stands, so a caller must run UpdateAccessToken
        /// first.
        /// </summary>
        protected string GetCurrentDivision()
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(mSettings.ServerUrl + "/api/v1/current/Me?$select=CurrentDivision");
            request.Headers.Add("Authorization", "Bearer " + mAccessToken);
            request.Accept = "application/json";

            WebExceptionStatus responseStatus = WebExceptionStatus.Pending;
            HttpStatusCode? responseCode = null;
            string responseBody = null;
            if (PerformHttpRequest(request, new HttpStatusCode[] { HttpStatusCode.Unauthorized }, false, false, new int[] { 1000 }, ref responseStatus, ref responseCode, ref responseBody))
            {
                JObject responseObject = JObject.Parse(responseBody);

                JToken data = responseObject["d"];
                if (data != null)
                {
                    // Only the first result is read; an empty results array throws here.
                    JToken results = data["results"][0];
                    return (string)results["CurrentDivision"];
                }
                else
                    throw new Exception("GetCurrentDivision invalid response: " + responseBody);
            }
            else
            {
                if (responseCode == null)
                    throw new Exception("GetCurrentDivision HTTP " + responseStatus.ToString() + " error");
                else
                    throw new Exception("GetCurrentDivision HTTP protocol error " + responseCode.ToString() + ". " + responseBody);
            }
        }

        /// <summary>
        /// Returns the divisions visible from the user's current division as name and code pairs
        /// sorted by name. It takes three steps in order: token update, current division lookup,
        /// then the division listing.
        /// </summary>
        protected List<DivisionItem> GetDivisions()
        {
            string error = "";
            if (!UpdateAccessToken(ref error))
            {
                throw new Exception(error);
            }

            string currentDivision = GetCurrentDivision();

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(mSettings.ServerUrl + "/api/v1/" + currentDivision + "/hrm/Divisions");
            request.Headers.Add("Authorization", "Bearer " + mAccessToken);
            request.Accept = "application/json";

            WebExceptionStatus responseStatus = WebExceptionStatus.Pending;
            HttpStatusCode? responseCode = null;
            string responseBody = null;
            if (PerformHttpRequest(request, new HttpStatusCode[] { HttpStatusCode.Unauthorized }, false, false, new int[] { 1000 }, ref responseStatus, ref responseCode, ref responseBody))
            {
                JObject responseObject = JObject.Parse(responseBody);

                JToken data = responseObject["d"];
                if (data != null)
                {
                    JToken results = data["results"];
                    List<DivisionItem> divisions = new List<DivisionItem>();
                    foreach (JToken item in results)
                    {
                        // Description becomes the display name, and Code is the value that goes
                        // into the Divisions setting and the request URLs.
                        divisions.Add(new DivisionItem
                        {
                            Name = item["Description"].ToString(),
                            Division = item["Code"].ToString()
                        });
                    }

                    // Sorting uses the default string comparer on the description, not on the
                    // code.
                    return divisions.OrderBy(d => d.Name).ToList();
                }
                else
                    throw new Exception("GetDivisions invalid response: " + responseBody);
            }
            else
            {
                if (responseCode == null)
                    throw new Exception("GetDivisions HTTP " + responseStatus.ToString() + " error");
                else
                    throw new Exception("GetDivisions HTTP protocol error " + responseCode.ToString() + ". " + responseBody);
            }
        }

        /// <summary>
        /// Runs the base initialization first, then builds the server table and parses the settings
        /// JSON; both must be in place before validation or any token call.
        /// </summary>
        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

            // Each entry pairs a server URL with the OAuth client used to refresh tokens on that
            // server; the settings ServerUrl must match one of these URLs exactly.
            mServers.Add(new ExactOnlineServer
            {
                Country = "The Netherlands",
                ServerUrl = "https://start.exactonline.nl",
                ClientId = "YOUR_NL_CLIENT_ID",
                ClientSecret = "YOUR_NL_CLIENT_SECRET",
                RedirectUri = "https://auth.callback.example/webapi/oauth2"
            });

            mServers.Add(new ExactOnlineServer
            {
                Country = "Belgium",
                ServerUrl = "https://start.exactonline.be",
                ClientId = "YOUR_BE_CLIENT_ID",
                ClientSecret = "YOUR_BE_CLIENT_SECRET",
                RedirectUri = "https://www.callback.example/webapi/oauth2"
            });

            mServers.Add(new ExactOnlineServer
            {
                Country = "Germany",
                ServerUrl = "https://start.exactonline.de",
                ClientId = "YOUR_DE_CLIENT_ID",
                ClientSecret = "YOUR_DE_CLIENT_SECRET",
                RedirectUri = "https://www.callback.example/webapi/oauth2"
            });

            mServers.Add(new ExactOnlineServer
            {
                Country = "United Kingdom",
                ServerUrl = "https://start.exactonline.co.uk",
                ClientId = "YOUR_INTL_CLIENT_ID",
                ClientSecret = "YOUR_INTL_CLIENT_SECRET",
                RedirectUri = "https://www.callback.example/webapi/oauth2"
            });

            mServers.Add(new ExactOnlineServer
            {
                Country = "United States of America",
                ServerUrl = "https://start.exactonline.com",
                ClientId = "YOUR_INTL_CLIENT_ID",
                ClientSecret = "YOUR_INTL_CLIENT_SECRET",
                RedirectUri = "https://www.callback.example/webapi/oauth2"
            });

            mServers.Add(new ExactOnlineServer
            {
                Country = "Spain",
                ServerUrl = "https://start.exactonline.es",
                ClientId = "YOUR_INTL_CLIENT_ID",
                ClientSecret = "YOUR_INTL_CLIENT_SECRET",
                RedirectUri = "https://www.callback.example/webapi/oauth2"
            });

            mServers.Add(new ExactOnlineServer
            {
                Country = "France",
                ServerUrl = "https://start.exactonline.fr",
                ClientId = "YOUR_FR_CLIENT_ID",
                ClientSecret = "YOUR_FR_CLIENT_SECRET",
                RedirectUri = "https://www.callback.example/webapi/oauth2"
            });

            // Invalid JSON throws from the deserializer, and a JSON null leaves mSettings null,
            // which ValidateGetDataRequest reports.
            mSettings = JsonConvert.DeserializeObject<ExactOnlineDatasourceSettings>(aJsonDatasourceSettings);
        }

        /// <summary>
        /// Runs before a repeatable request is sent again. For a 401, passing DateTime.MinValue as
        /// the expiry always fails the ten-second check, so a refresh happens even when the local
        /// expiry says the token is still valid. Any other repeatable status is retried with the
        /// token unchanged.
        /// </summary>
        protected override bool PerformHttpRequestBeforeRepeat(WebExceptionStatus aResponseStatus, HttpStatusCode? aResponseCode, string aResponseBody)
        {
            if ((aResponseStatus == WebExceptionStatus.ProtocolError) && (aResponseCode == HttpStatusCode.Unauthorized))
            {
                string error = "";
                // An expiry that has passed makes this refresh from the current refresh token.
                if (UpdateAccessTokenCheckExpired(mAccessToken, DateTime.MinValue, mRefreshToken, ref error))
                {
                    return true;
                }
                else
                {
                    // A failed refresh marks the whole datasource as failed with the refresh
                    // error, and returning false stops the retry.
                    FailReason = error;
                    Failed = true;
                    return false;
                }
            }
            else
                return true;
        }

        /// <summary>
        /// A repeated request carries the access token that PerformHttpRequestBeforeRepeat renewed.
        /// </summary>
        protected override HttpWebRequest CopyRequest(HttpWebRequest request)
        {
            HttpWebRequest copy = base.CopyRequest(request);
            // Setting through the indexer replaces any Authorization value the base copy carries,
            // so the retry sends only the renewed token.
            copy.Headers["Authorization"] = "Bearer " + mAccessToken;
            return copy;
        }

        // Global registry functions
        protected void RegistryReadTokens(ref string aAccessToken, ref DateTime aAccessTokenExpires, ref string aRefreshToken, ref string aInitialRefreshToken)
        {
            // Reads the four per-integration values and decrypts the tokens; absent values come
            // back as empty strings or DateTime.MinValue. An exception is logged as a warning and
            // swallowed, so arguments not yet assigned keep the caller's defaults.
            FireLogEvent(TDatasourceLogLevelEnum.Trace, "Reading registry tokens");

            try
            {
                // Opened read-only; when the key is missing it is null and every ref argument
                // stays as the caller set it.
                using (RegistryKey registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(cTokensRegistryKey, false))
                if (registryKey != null)
                {
                    string accessTokenValueName = IntegrationGuid + "_accesstoken";
                    string accessTokenExpiresValueName = IntegrationGuid + "_accesstokenexpires";
                    string refreshTokenValueName = IntegrationGuid + "_refreshtoken";
                    string initialRefreshTokenValueName = IntegrationGuid + "_initialrefreshtoken";

                    string[] valueNames = registryKey.GetValueNames();

                    aAccessToken = valueNames.Contains(accessTokenValueName) ? RUCS2017Protection.UnencryptRegistry(registryKey.GetValue(accessTokenValueName).ToString(), "") : "";
                    string accessTokenExpires = valueNames.Contains(accessTokenExpiresValueName) ? registryKey.GetValue(accessTokenExpiresValueName).ToString() : "";
                    // The expiry is stored as the long from DateTime.ToBinary, so FromBinary
                    // restores both the instant and its DateTimeKind.
                    aAccessTokenExpires = string.IsNullOrEmpty(accessTokenExpires) ? DateTime.MinValue : DateTime.FromBinary(long.Parse(accessTokenExpires));
                    aRefreshToken = valueNames.Contains(refreshTokenValueName) ? RUCS2017Protection.UnencryptRegistry(registryKey.GetValue(refreshTokenValueName).ToString(), "") : "";
                    // The initial refresh token is the settings refresh token the stored chain
                    // started from; UpdateAccessToken compares it with the current settings.
                    aInitialRefreshToken = valueNames.Contains(initialRefreshTokenValueName) ? RUCS2017Protection.UnencryptRegistry(registryKey.GetValue(initialRefreshTokenValueName).ToString(), "") : "";
                }
            }
            catch (Exception e)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Warning, "Exception when reading accesstoken: e=" + e.Message);
            }
        }

        /// <summary>
        /// Stores the access token, its expiry and the refresh token for this integration,
        /// encrypting both tokens. The initial refresh token is written only when a non-empty one
        /// is passed. Exceptions, such as missing write rights on the local-machine hive, are
        /// logged and swallowed, and the tokens then stay in memory only.
        /// </summary>
        protected void RegistryWriteTokens(string aAccessToken, DateTime aAccessTokenExpires, string aRefreshToken, string aInitialRefreshToken = null)
        {
            FireLogEvent(TDatasourceLogLevelEnum.Trace, "Writing registry tokens");

            try
            {
                // Opens the key for writing, or creates it when absent, so the first write on a
                // machine also creates the key.
                using (RegistryKey registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(cTokensRegistryKey, true) ?? Microsoft.Win32.Registry.LocalMachine.CreateSubKey(cTokensRegistryKey, true))
                if (registryKey != null)
                {
                    string accessTokenValueName = IntegrationGuid + "_accesstoken";
                    string accessTokenExpiresValueName = IntegrationGuid + "_accesstokenexpires";
                    string refreshTokenValueName = IntegrationGuid + "_refreshtoken";

                    registryKey.SetValue(accessTokenValueName, RUCS2017Protection.EncryptRegistry(aAccessToken, ""));
                    // A long passed to SetValue is stored as a QWORD, which the read side turns
                    // back into text and parses with long.Parse.
                    registryKey.SetValue(accessTokenExpiresValueName, aAccessTokenExpires.ToBinary());
                    registryKey.SetValue(refreshTokenValueName, RUCS2017Protection.EncryptRegistry(aRefreshToken, ""));

                    // Routine refreshes pass no initial token, so the one stored when the chain
                    // started stays in place.
                    if (!string.IsNullOrEmpty(aInitialRefreshToken))
                    {
                        string initialRefreshTokenValueName = IntegrationGuid + "_initialrefreshtoken";
                        registryKey.SetValue(initialRefreshTokenValueName, RUCS2017Protection.EncryptRegistry(aInitialRefreshToken, ""));
                    }
                }
            }
            catch (Exception e)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Warning, "Exception when reading accesstoken: e=" + e.Message);
            }
        }

        /// <summary>
        /// Adopts the given tokens when their expiry lies more than ten seconds ahead, and
        /// otherwise exchanges the given refresh token and persists the result. An expiry five
        /// seconds away counts as expired, while one a minute away is kept. On refresh failure all
        /// three token fields are cleared, so the next UpdateAccessToken starts again from the
        /// settings or the registry.
        /// </summary>
        protected bool UpdateAccessTokenCheckExpired(string aAccessToken, DateTime aAccessTokenExpires, string aRefreshToken, ref string aError)
        {
            if (aAccessTokenExpires > DateTime.Now.AddSeconds(+10))
            {
                mRefreshToken = aRefreshToken;
                mAccessToken = aAccessToken;
                mAccessTokenExpires = aAccessTokenExpires;
                return true;
            }
            else
            {
                string error = "";
                if (GetAccessTokenFromRefreshToken(aRefreshToken, ref error))
                {
                    // GetAccessTokenFromRefreshToken has already set the fields; they are written
                    // without an initial token, which keeps the one the registry holds.
                    RegistryWriteTokens(mAccessToken, mAccessTokenExpires, mRefreshToken);
                    return true;
                }
                else
                {
                    mRefreshToken = null;
                    mAccessToken = null;
                    mAccessTokenExpires = DateTime.MinValue;

                    aError = "Failed to retrieve tokens. " + error;
                    return false;
                }
            }
        }

        /// <summary>
        /// Chooses where tokens come from and lets UpdateAccessTokenCheckExpired keep or renew
        /// them. With an empty IntegrationGuid it uses memory, then the settings. With a GUID it
        /// uses memory, then the stored registry chain, and otherwise seeds the registry from the
        /// settings. The settings expiry must match yyyy-MM-dd HH:mm:ss exactly, or ParseExact
        /// throws a FormatException that is not caught here.
        /// </summary>
        protected bool UpdateAccessToken(ref string aError)
        {
            if (IntegrationGuid == "")
            {
                // Means this is a query, instead of an import. So we don't need the registry tokens;
                // tokens renewed earlier in this query are used again.
                if (!string.IsNullOrEmpty(mAccessToken))
                {
                    return UpdateAccessTokenCheckExpired(mAccessToken, mAccessTokenExpires, mRefreshToken, ref aError);
                }
                // Parsed with the invariant culture, so the settings text reads the same under any
                // machine locale.
                var dt = DateTime.ParseExact(mSettings.AccessTokenExpires, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                return UpdateAccessTokenCheckExpired(mSettings.AccessToken, dt, mSettings.RefreshToken, ref aError);
            }
            else
            {
                // Once a token is held in memory, it is used again and the registry is not read a
                // second time.
                if (!string.IsNullOrEmpty(mAccessToken))
                {
                    return UpdateAccessTokenCheckExpired(mAccessToken, mAccessTokenExpires, mRefreshToken, ref aError);
                }
                else
                {
                    string savedAccessToken = "";
                    DateTime savedAccessTokenExpires = DateTime.MinValue;
                    string savedRefreshToken = "";
                    string initialRefreshToken = "";
                    RegistryReadTokens(ref savedAccessToken, ref savedAccessTokenExpires, ref savedRefreshToken, ref initialRefreshToken);

                    // The stored chain is used only when both its refresh token and the initial
                    // token it grew from are present; otherwise the settings start a new chain.
                    if (!string.IsNullOrEmpty(savedRefreshToken) && !string.IsNullOrEmpty(initialRefreshToken))
                    {
                        // Check whether intial refresh token has changed. If so, start afresh.
                        if (initialRefreshToken != mSettings.RefreshToken)
                        {
                            var dt = DateTime.ParseExact(mSettings.AccessTokenExpires, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                            bool updated = UpdateAccessTokenCheckExpired(mSettings.AccessToken, dt, mSettings.RefreshToken, ref aError);
                            // If the settings tokens needed a refresh,
                            // UpdateAccessTokenCheckExpired already wrote them without an initial
                            // token; this second write adds the settings refresh token as the new
                            // initial one.
                            if (updated) RegistryWriteTokens(mAccessToken, mAccessTokenExpires, mRefreshToken, mSettings.RefreshToken);
                            return updated;
                        }
                        else
                        {
                            // Normal
                            return UpdateAccessTokenCheckExpired(savedAccessToken, savedAccessTokenExpires, savedRefreshToken, ref aError);
                        }
                    }
                    else
                    {
                        // Store in registry
                        var dt = DateTime.ParseExact(mSettings.AccessTokenExpires, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                        // The tokens are stored with the settings' refresh token as the initial
                        // one, so the next run finds them and takes the "Normal" branch.
                        bool updated = UpdateAccessTokenCheckExpired(mSettings.AccessToken, dt, mSettings.RefreshToken, ref aError);
                        if (updated) RegistryWriteTokens(mAccessToken, mAccessTokenExpires, mRefreshToken, mSettings.RefreshToken);
                        return updated;
                    }
                }
            }
        }

        /// <summary>
        /// Checks the settings in a fixed order and throws ArgumentException at the first problem
        /// instead of returning false. The order is: settings present, ServerUrl and RefreshToken
        /// non-empty, ServerUrl in the server table, and at least one division. On success
        /// mSelectedServer and mSelectedDivisions are set for the data requests.
        /// </summary>
        protected override bool ValidateGetDataRequest(TDatasourceDataRequest aRequest)
        {
            if (mSettings == null)
            {
                throw new ArgumentException("Invalid ExactOnline settings.");
            }

            if (string.IsNullOrEmpty(mSettings.ServerUrl))
            {
                throw new ArgumentException("Missing setting ServerUrl");
            }

            if (string.IsNullOrEmpty(mSettings.RefreshToken))
            {
                throw new ArgumentException("Missing setting RefreshToken");
            }

            // Ordinal comparison, so a settings URL that differs in case or in a trailing slash
            // matches no entry.
            foreach (var s in mServers)
            {
                if (s.ServerUrl == mSettings.ServerUrl)
                {
                    mSelectedServer = s;
                    break;
                }
            }

            if (mSelectedServer == null)
            {
                throw new ArgumentException("Invalid ServerUrl: " + mSettings.ServerUrl);
            }

            if (!string.IsNullOrEmpty(mSettings.Divisions))
            {
                // Parts are used as given and in order, so "101,202" yields "101" and then "202".
                mSelectedDivisions = mSettings.Divisions.Split(new char[] { ',' });
            }
            else
            {
                throw new ArgumentException("No divisions selected");
            }

            return true;
        }
    }
}
