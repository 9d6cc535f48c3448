/*
 * Loads parent contacts from a remote web API into the datasource framework. InitializeDatasource
 * reads and checks the JSON settings, sets the API base address and calls Login, which stores a
 * bearer token that the parents request needs, so Login must succeed first. AddDatasourceRows
 * hands off to AddDatasourceRowsParents, which fetches one JSON list and appends trimmed phone,
 * name and link rows. It then reports progress, or logs the error and sets Failed. HTTP protocol
 * errors in both requests are rethrown with the status code and response body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using BravaLor.Datasource2;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RUCS2017DatasourceSoldeDex
{
    /// <summary>
    /// Imports parent contacts from the SoldeDex web API as rows of phone, name and pop-up link,
    /// matching the fields declared in CreateDatasourceFields.
    /// </summary>
    public class TDatasourceSoldeDex : TDatasourceBase
    {
        /// <summary>
        /// Deserialized settings, set by InitializeDatasource and read by Login for the
        /// credentials.
        /// </summary>
        private TSoldeDexDatasourceSettings mSettings;
        /// <summary>
        /// Base address ending in a slash, so endpoint names are appended directly.
        /// </summary>
        private string mWebApiUrl = "";
        /// <summary>
        /// Access token from Login, empty until a sign-in succeeds, and sent as the bearer value on
        /// the parents request.
        /// </summary>
        private string mSessionId = "";
        
        
        /// <summary>
        /// Fetches the parents in a single call, capped at aRequestSize, then sets aIndex to the
        /// row count. It returns false on both the success and error paths. On error it logs, marks
        /// the datasource Failed and leaves aIndex unchanged.
        /// </summary>
        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            try
            {
                AddDatasourceRowsParents(aRequestSize, aList);

                // Reports the rows held so far against the caller's expected total, which may be
                // null.
                FireProgressInfoEvent(TDatasourceStatusEnum.DownloadData, aList.Count, aTotal);
            }
            catch (Exception e)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Error, "Error querying Parents: " + e.Message);
                Failed = true;
                return false;
            }                      
            
            aIndex = aList.Count;
            return false;
        }


        /// <summary>
        /// Rows are appended in API order, and only entries with a non-empty phone are kept. The
        /// loop stops once aList reaches aRequestSize, and rows already in the list count toward
        /// that. For example, aRequestSize 100 with 40 rows already present adds at most 60.
        /// </summary>
        protected void AddDatasourceRowsParents(int aRequestSize, List<string[]> aList)
        {
            var request = (HttpWebRequest)WebRequest.Create(mWebApiUrl + "get-parents");
            request.Method = "GET";
            // Uses the token from Login. Without a prior Login this sends an empty bearer value.
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + mSessionId;
            request.Timeout = 60000;

            try
            {
                using (var resp = (HttpWebResponse)request.GetResponse())
                {
                    using (var sr = new StreamReader(resp.GetResponseStream()))
                    {
                        var result = sr.ReadToEnd();

                        dynamic json_data = JObject.Parse(result);

                        // A false success flag turns the API's error message into an exception,
                        // which AddDatasourceRows catches and logs.
                        if ((bool)json_data.success)
                        {
                            foreach (var parent in json_data.data)
                            {
                                if (!string.IsNullOrEmpty((string)parent.phone))
                                {
                                    List<string> data = new List<string>();
                                    data.Add((string)parent.phone);
                                    // A missing name or link becomes an empty string so the Trim
                                    // below does not fail. Phone is already known to be non-empty
                                    // here.
                                    data.Add((string)parent.full_name ?? "");
                                    data.Add((string)parent.link ?? "");
                                    // Column order must match the fields added in
                                    // CreateDatasourceFields: phone, name, pop-up link.
                                    aList.Add(data.Select(d => d.Trim()).ToArray());

                                    if (aList.Count >= aRequestSize) break;
                                }
                            }
                        } else
                        {
                            throw new Exception((string)json_data.errors.message);
                        }
                    }
                }

            }
            catch (System.Net.WebException e)
            {
                // Non-2xx replies arrive as ProtocolError, and the response body is added to the
                // message so the API's reason is kept. Other web failures are rethrown unchanged.
                if(e.Status == WebExceptionStatus.ProtocolError)
                {
                    var response = e.Response as HttpWebResponse;
                    if (response != null)
                    {
                        var err = "";
                        using (var sr = new StreamReader(response.GetResponseStream()))
                        {
                            err = ": " + sr.ReadToEnd();
                        }
                        throw new Exception("ProtocolError [" + response.StatusCode.ToString() + ":" + e.Message + "] " + err);
                    }
                    else
                        throw new Exception("ProtocolError [" + response.StatusCode.ToString() + ":" + e.Message + "]");
                } else
                    throw;
            }
        }


        protected override void CreateDatasourceFields()
        {
            AddDatasourceField(new TDatasourceField { Identifier = "Phone", FieldLabel = "Phone", FieldType = TDatasourceFieldTypeEnum.PhoneNumber, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "Name", FieldLabel = "Name", FieldType = TDatasourceFieldTypeEnum.Name, Disabled = false });
            AddDatasourceField(new TDatasourceField { Identifier = "PopUpUri", FieldLabel = "PopUpUri", FieldType = TDatasourceFieldTypeEnum.Uri, Disabled = false });
        }

        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

            // Null settings text yields a null object, which the check below catches. A missing
            // username or password stops initialization before any network call.
            mSettings = JsonConvert.DeserializeObject<TSoldeDexDatasourceSettings>(aJsonDatasourceSettings);

            if (mSettings == null)
            {
                throw new ArgumentException("Invalid SoldeDex settings.");
            }

            if (String.IsNullOrEmpty(mSettings.UserName))
            {
                throw new ArgumentException("Missing parameter Username");
            }

            if (String.IsNullOrEmpty(mSettings.Password))
            {
                throw new ArgumentException("Missing parameter Password");
            }

            this.mWebApiUrl = "https://n4a.quebble.com/web-api/";

            this.Login();
        }

        protected void Login()
        {
            // Credentials are escaped as query parameters, so characters such as & or = in a
            // password don't split the query.
            var req = (HttpWebRequest)WebRequest.Create(mWebApiUrl + "login?login=" + Uri.EscapeDataString(mSettings.UserName) + "&password=" + Uri.EscapeDataString(mSettings.Password));
            req.Method = "POST";
            req.Timeout = 60000;

            try
            {
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    using (var sr = new StreamReader(resp.GetResponseStream()))
                    {
                        var result = sr.ReadToEnd();
                        dynamic json_data = JObject.Parse(result);

                        if ((bool)json_data.success)
                        {
                            // The inner catch turns an absent or empty token into one sign-in
                            // failure message.
                            try {
                                mSessionId = (string)json_data.data.access_token;
                                if (String.IsNullOrEmpty(mSessionId)) throw new Exception("Failed to sign in. Request returned no access token");
                            } catch(Exception e)
                            {
                                throw new Exception("Failed to sign in. " + e.Message);
                            }
                        } else
                        {
                            throw new Exception("Failed to sign in. " + (string)json_data.errors.message);
                        }
                    }
                }

            }
            catch (System.Net.WebException e)
            {
                // Protocol errors keep the status and body. Timeouts and other failures are
                // wrapped with a sign-in prefix, unlike the parents fetch, which rethrows them
                // unchanged.
                if (e.Status == WebExceptionStatus.ProtocolError)
                {
                    var response = e.Response as HttpWebResponse;
                    if (response != null)
                    {
                        var err = "";
                        using (var sr = new StreamReader(response.GetResponseStream()))
                        {
                            err = sr.ReadToEnd();
                        }
                        throw new Exception("Failed to sign in [" + response.StatusCode.ToString() + ":" + e.Message + "] " + err);
                    }
                    else
                        throw new Exception("Failed to sign in [" + response.StatusCode.ToString() + ":" + e.Message + "]");
                }
                else
                    throw new Exception("Failed to sign in. " + e.Message);
            }
        }

    }
}
