/*
 * Reads contacts that have a phone or mobile number from the server's res.partner model over
 * XML-RPC and hands them to the datasource base as string rows. InitializeDatasource must run
 * first: it parses and checks the JSON settings, normalizes the url, and calls Login to store the
 * user id that every later query sends. AddDatasourceRows then runs one search_read, turns each
 * reply struct into a five-column row and appends rows until the request size is reached. Those
 * columns follow the same order as the fields declared in CreateDatasourceFields. Login failures
 * are logged and swallowed and show only as an empty login id, while query failures are logged,
 * set Failed and are rethrown.
 */
using BravaLor.Datasource2;
using CookComputing.XmlRpc;
using Newtonsoft.Json;
using RUCS2017DatasourceOdoo.Models;
using System;
using System.Collections;
using System.Collections.Generic;

namespace RUCS2017DatasourceOdoo
{
    /// <summary>
    /// Filled by Json.NET from the settings JSON; InitializeDatasource rejects any property left
    /// null and rewrites url in place.
    /// </summary>
    public class TOdooDatasourceSettings
    {
        public string url { get; set; }

        public string database { get; set; }

        public string user { get; set; }

        public string password { get; set; }
    }

    public class TDatasourceOdoo : TDatasourceBase
    {
        /// <summary>
        /// Null until InitializeDatasource runs, so Login and row fetching depend on initialization
        /// coming first.
        /// </summary>
        private TOdooDatasourceSettings mSettings;

        /// <summary>
        /// User id from authenticate, kept as text; null or empty when login failed or was
        /// rejected, in which case InitializeDatasource throws.
        /// </summary>
        private string mLoginId;

        /// <summary>
        /// Every row request is served by the contacts query.
        /// </summary>
        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            return AddDatasourceRowsContacts(ref aIndex, aRequestSize, aTotal, aList);
        }

        /// <summary>
        /// Runs one search_read per call and returns false whenever it does not throw.
        /// </summary>
        protected bool AddDatasourceRowsContacts(ref int aIndex, int aRequestSize, int? aTotal,
            List<string[]> aList)
        {
            try
            {
                // A single condition, id greater than 0, with the value sent as the string "0".
                string[][][] domain = new string[][][]
                {
                    new string[][]
                    {
                        new string[] { "id", ">", "0" },
                    }
                };

                object keywordArguments;

                // keywordArguments is sent as the keyword-argument struct of execute_kw. Its fields
                // entry keeps the response to the columns read below.
                if (aRequestSize > 100)
                {
                    // Above 100 requested rows no limit is sent, so the server decides how many
                    // records come back.
                    keywordArguments = new
                    {
                        fields = new string[] { "name", "phone", "mobile", "display_name", "id" }
                    };
                }
                else
                {
                    // For 100 or fewer requested rows the reply is capped at 500 records; for
                    // example aRequestSize 50 still asks for up to 500, because rows lacking
                    // numbers are skipped.
                    keywordArguments = new
                    {
                        fields = new string[] { "name", "phone", "mobile", "display_name", "id" },
                        limit = 500
                    };

                }

                OdooSearchRead searchRead = new OdooSearchRead();
                // Appending the path directly works because initialization trimmed trailing
                // slashes from url.
                searchRead.Url = mSettings.url + "/xmlrpc/2/object";
                // Every query sends the stored uid and the password; a reply that is not a struct
                // array fails the cast and is handled by the general catch below.
                var partners = searchRead.GetRecords(mSettings.database, mLoginId, mSettings.password, "res.partner", "search_read", domain, keywordArguments);

                // Counts every partner read, skipped ones included, so progress reflects position
                // in the reply rather than rows added.
                int i = 0;

                foreach (XmlRpcStruct partner in partners)
                {
                    ++i;

                    // HashtableItem turns a missing key or null value into "", and other values
                    // into their ToString text.
                    string id = HashtableItem(partner, "id");
                    string name = HashtableItem(partner, "name");                    
                    string display_name = HashtableItem(partner, "display_name");
                    // A boolean false reply value becomes the text "False" through ToString; the
                    // checks below clear it, so a number stored literally as "false" is dropped
                    // too.
                    string mobile = HashtableItem(partner, "mobile").Trim();
                    string phone = HashtableItem(partner, "phone").Trim();
                    if (phone.Equals("False", StringComparison.OrdinalIgnoreCase))
                    {
                        phone = "";
                    }
                    if (mobile.Equals("False", StringComparison.OrdinalIgnoreCase))
                    {
                        mobile = "";
                    }
                    // A row needs an id and at least one number; a partner with only a mobile is
                    // kept with an empty phone column.
                    if (!String.IsNullOrEmpty(id) && (phone != "" || mobile != ""))
                    {
                        // The name column prefers display_name, falls back to name, then to "".
                        string[] record = { id,
                            !String.IsNullOrEmpty(display_name) ? display_name : !String.IsNullOrEmpty(name) ? name : "",
                            phone ?? "",
                            mobile ?? "",
                            mSettings.url + "/web#id=" + id+"&model=res.partner"
                        };
                        aList.Add(record);
                        // The count includes rows already in aList before this call, so the call
                        // stops once the list holds aRequestSize rows in total.
                        if (aList.Count >= aRequestSize)
                        {
                            break;
                        }
                        // Progress fires only when the hundredth, two-hundredth and so on partner
                        // was kept, with the full reply length as total.
                        if (i % 100 == 0)
                        {
                            FireProgressInfoEvent(TDatasourceStatusEnum.DownloadData, i, partners.Length);
                        }
                    }
                }
            }
            catch (XmlRpcFaultException e)
            {
                // The rethrown exception leaves this method, since the sibling catch below does
                // not catch exceptions thrown inside a catch block.
                FireLogEvent(TDatasourceLogLevelEnum.Error, "XmlRpc exception while trying to retrieve contacts: " + e.FaultCode.ToString() + ", " + e.FaultString);
                Failed = true;
                throw new Exception("XmlRpc exception while trying to retrieve contacts: " + e.FaultCode.ToString() + ", " + e.FaultString);
            }
            catch (Exception e)
            {
                // Handles everything else, including the cast failure and a null mSettings.
                FireLogEvent(TDatasourceLogLevelEnum.Error, "Error while trying to retrieve contacts: " + e.Message);
                Failed = true;
                //
                // IMPORTANT
                // Do not swallow the exception here, we need to pass the exception to the BravaLor servers
                // If we don't they will never know an error occured and there will be no automatic retry/backoff
                // The reason we log it in this module as well is that it also gets logged separately in the datasource module log file, which is extremely helpful when trying
                // to debug datasource errors.
                //
                throw new Exception("Error while trying to retrieve contacts: " + e.Message);
            }
            // Reached when the loop ends or breaks.
            return false;
        }

        /// <summary>
        /// Declares five columns in the same order as the record array built in
        /// AddDatasourceRowsContacts; change both together.
        /// </summary>
        protected override void CreateDatasourceFields()
        {

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "Identifier",
                FieldLabel = "Identifier",
                FieldType = TDatasourceFieldTypeEnum.Custom,
                Disabled = false
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "DisplayName",
                FieldLabel = "DisplayName",
                FieldType = TDatasourceFieldTypeEnum.Name,
                Disabled = false
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "PhoneNumber",
                FieldLabel = "PhoneNumber",
                FieldType = TDatasourceFieldTypeEnum.PhoneNumber,
                Disabled = false
            });
            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "Mobile",
                FieldLabel = "Mobile",
                FieldType = TDatasourceFieldTypeEnum.PhoneNumber,
                Disabled = false
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "PopUpUri",
                FieldLabel = "PopUpUri",
                FieldType = TDatasourceFieldTypeEnum.Uri,
                Disabled = false
            });

        }

        /// <summary>
        /// Returns "" for a missing key or null value and ToString text otherwise; for example an
        /// id of 7 becomes "7".
        /// </summary>
        protected string HashtableItem(Hashtable aHashTable, string aIdentifier)
        {
            if (aHashTable.ContainsKey(aIdentifier))
            {
                object value = aHashTable[aIdentifier];
                return value != null ? value.ToString() : "";
            }
            else
            {
                return "";
            }
        }

        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

            //
            // Parse json datasource settings and verify that all items that are needed are actually present
            //

            mSettings = JsonConvert.DeserializeObject<TOdooDatasourceSettings>(aJsonDatasourceSettings);

            // Json.NET yields null for the literal JSON null.
            if (mSettings == null)
            {
                throw new ArgumentException("Invalid settings.");
            }
            if (mSettings.url == null)
            {
                throw new ArgumentException("Missing setting: url");
            }
            if (mSettings.database == null)
            {
                throw new ArgumentException("Missing setting: database");
            }
            if (mSettings.user == null)
            {
                throw new ArgumentException("Missing setting: user");
            }
            if (mSettings.password == null)
            {
                throw new ArgumentException("Missing setting: password");
            }
            // Plain http is rejected, not upgraded.
            if (mSettings.url.StartsWith("http://"))
            {
                throw new ArgumentException("Url must be https");
            }
            if (!mSettings.url.StartsWith("https://"))
            {
                mSettings.url = "https://" + mSettings.url;
            }
            if (mSettings.url.EndsWith("/"))
            {
                mSettings.url = mSettings.url.TrimEnd(new char[] { '/' });
            }

            // Login swallows its errors, so failure is detected only through mLoginId below.
            Login();

            if (String.IsNullOrEmpty(mLoginId))
            {
                throw new ArgumentException("Failed to sign in");
            }

        }

        protected void Login()
        {
            try
            {
                // An empty array is sent as the fourth authenticate argument.
                string[] userAgentEnv = { };
                Authentication authentication = new Authentication();
                authentication.Url = mSettings.url + "/xmlrpc/2/common";
                object loginResult = authentication.GetID(mSettings.database, mSettings.user, mSettings.password, userAgentEnv);
                FireLogEvent(TDatasourceLogLevelEnum.Info, "Login result: " + loginResult.ToString());
                // The uid is stored as text and later sent as the uid argument. A wrong user or
                // password gives false, which leaves the login id empty.
                mLoginId = (loginResult is bool) ? "" : loginResult.ToString();
            }
            catch (XmlRpcFaultException e)
            {
                // mLoginId is left unchanged here, which on a first attempt is null and makes
                // InitializeDatasource throw.
                FireLogEvent(TDatasourceLogLevelEnum.Error, "Server exception while trying to log in: " + e.FaultCode.ToString() + ", " + e.FaultString);
                // Swallow exception, since it is resolved and audited by the main engine loop
            }
            catch (Exception e)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Error, "Error while trying to log in: " + e.Message);
                // Swallow exception, since it is resolved and audited by the main engine loop
            }
        }

    }
}
