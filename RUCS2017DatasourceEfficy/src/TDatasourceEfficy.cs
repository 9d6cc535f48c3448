using BravaLor.Datasource2;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Xml;
using System.Xml.Linq;

namespace RUCS2017DatasourceEfficy
{
    /// <summary>
    /// Datasource that loads every company and contact from Efficy over SOAP and emits records of
    /// seven fields: identifier, display name, three phone numbers, popup link and type ("COMP" or
    /// "CONT"). The order must match CreateDatasourceFields.
    /// </summary>
    public class TDatasourceEfficy : TDatasourceBase
    {
        /// <summary>
        /// Efficy datasource settings (deserialized from the JSON string)
        /// </summary>
        private TEfficyDatasourceSettings mSettings;
        /// <summary>
        /// These 2 variables contain the data on all the contacts and companies.
        /// </summary>
        private string _companiesResponse = null;
        private string _contactsResponse = null;
        private string _database = "";
        /// <summary>
        /// Company phone numbers collected while building company records. Contact numbers found
        /// here are dropped.
        /// </summary>
        private List<string> _compPhoneNumbers = new List<string>();

        /// <summary>
        /// True unless the Url contains ".dll". This selects the popup link format.
        /// </summary>
        private bool _efficy11 = true;

        /// <summary>
        /// Rows processed so far across all calls. It is not reset between calls.
        /// </summary>
        private int countTotal = 0;

        /// <summary>
        /// This method adds datasource records from the Efficy database to the datasource's list
        /// via the calls to adding contacts and companies. In case of a immediate integration the
        /// request size will exceed the maximum amount of records the api could get at once.
        /// </summary>
        /// <param name="aIndex">number of users in Efficy before adding new users (used in do while loop)</param>
        /// <param name="aRequestSize">number of users the API can retrieve per second (set by Database Builder or ODS)</param>
        /// <param name="aTotal">number of active contacts and companies with a phonenumber</param>
        /// <param name="aList">list where the users will be stored and later given back to the dbuilder datasource</param>
        /// <returns>true / false (indicates if succeeded)</returns>
        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            if (!String.IsNullOrEmpty(IntegrationGuid))
            {
                // When an integration GUID is set, the batch limit is raised so that all companies
                // and contacts come back in one call instead of being paged.
                aRequestSize = 1000000;
            }

            return AddDatasourceRowsContacts(ref aIndex, aRequestSize, aTotal, aList);
        }

        /// <summary>
        /// This method adds contacts and companies from the Efficy database to the datasource list.
        /// It does this by reading the 2 xml's with username and password settings.
        /// The data returned from the API function call is used to create new records. These records
        /// are then added to the datasource's list via the ContactRecordPerson method.
        /// </summary>
        /// <param name="aIndex">number of users in Efficy before adding new users (used in do while loop)</param>
        /// <param name="aRequestSize">number of users the API can retrieve per second (set by Database Builder or ODS)</param>
        /// <param name="aTotal">number of active contacts and companies with a phonenumber</param>
        /// <param name="aList">list where the users will be stored and later given back to the dbuilder datasource</param>
        /// <returns>true / false (indicates if function succeeded with adding the contacts and companies)</returns>
        protected bool AddDatasourceRowsContacts(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            try
            {
                // The raw responses are parsed again on every call, and countTotal rows of them were
                // read by the calls before, so reading goes on from there and stops once all are
                // read. When aTotal is null, both comparisons are false and reading continues.
                if (aIndex >= aTotal || countTotal >= aTotal)
                {
                    // Returning false signals that no more rows are available.
                    return false;
                }

                try
                {
                    // _companiesResponse and _contactsResponse must already hold the SOAP responses.
                    // They are filled by LoginCompany and LoginPerson, which only GetTotal calls
                    // here, so GetTotal has to run first.
                    XDocument companiesDoc = XDocument.Parse(_companiesResponse);
                    IEnumerable<string[]> companyRows = from c in companiesDoc.Root.Descendants("row")
                        select new[] { c.Element("K_COMPANY").Value, c.Element("NAME").Value,
                        c.Element("PHONE1").Value, c.Element("PHONE2").Value,
                        c.Element("PHONE3").Value };
                    List<string[]> companies = companyRows.ToList();
                    // A later call goes on after the rows that the calls before it read.
                    int rowsRead = countTotal;
                    foreach (string[] rec in companies.Skip(rowsRead))
                    {
                        string[] compRecord = ContactRecordCompany(rec[0], rec[1], rec[2], rec[3], rec[4]);
                        // Every row read counts, including skipped ones, because aTotal from
                        // GetTotal counts all rows. Counting only added records would keep
                        // countTotal below aTotal.
                        countTotal++;
                        if (compRecord == null)
                        {
                            continue;
                        }

                        aList.Add(compRecord);
                        aIndex++;

                        // aList.Count includes rows added before this call, so the limit applies
                        // to the whole list, not only to this batch.
                        if (aList.Count >= aRequestSize)
                        {
                            break;
                        }
                    }

                    if (aList.Count >= aRequestSize)
                    {
                        return true;
                    }

                    // Companies are always processed before contacts, so that _compPhoneNumbers is
                    // complete before contact numbers are checked against it.
                    XDocument contactsDoc = XDocument.Parse(_contactsResponse); // returns user info, see LoginPerson()
                    _compPhoneNumbers.Sort();
                    IEnumerable<string[]> contactRows = from p in contactsDoc.Root.Descendants("row")
                        select new[] { p.Element("K_CONTACT").Value, p.Element("FIRSTNAME").Value,
                        p.Element("MIDDLENAME").Value, p.Element("NAME").Value,
                        p.Element("PHONE1").Value, p.Element("PHONE2").Value,
                        p.Element("PHONE3").Value };
                    foreach (var person in contactRows.Skip(Math.Max(0, rowsRead - companies.Count)))
                    {
                        string[] persRecord = ContactRecordPerson(person[0], person[1], person[2], person[3],
                            person[4], person[5], person[6]);
                        countTotal++;
                        if (persRecord == null)
                        {
                            continue;
                        }

                        aList.Add(persRecord);
                        aIndex++;

                        if (aList.Count >= aRequestSize)
                        {
                            break;
                        }
                    }

                    return true;
                }
                catch (Exception e)
                {
                    // Parse or field errors, for example a missing element in a row, end the whole
                    // read and mark the datasource as failed.
                    FireLogEvent(TDatasourceLogLevelEnum.Error,
                        string.Format("Exception while getting records: {0}", e.Message));
                    FireLogEvent(TDatasourceLogLevelEnum.Error, string.Format("Stacktrace: {0}", e.StackTrace));
                    Failed = true;
                    return false;
                }
            }
            catch (Exception e)
            {
                // Any exception that escapes the inner handler is also reported as a failure.
                FireLogEvent(TDatasourceLogLevelEnum.Warning, "Exception in AddDatasourceRowsContacts: e=" + e.Message);
                Failed = true;
                return false;
            }
        }

        /// <summary>
        /// Creates Person records out of the variables passed on from the AddDatasourceRowsContacts method.
        /// It concatenates the phone numbers which can then be used by the client (addin?) to find the person.
        /// </summary>
        /// <param name="aIdentifier">contact identification</param>
        /// <param name="aContactFirstName">first name of contact</param>
        /// <param name="aContactMiddleName">middle name of contact</param>
        /// <param name="aContactLastName">last name of contact</param>
        /// <param name="aPhoneNr1">first phone number of contact</param>
        /// <param name="aPhoneNr2">second phone number of contact</param>
        /// <param name="aPhoneNr3">third phone number of contact</param>
        /// <returns>Metadata of Person's records (see Record structure)</returns>
        protected string[] ContactRecordPerson(object aIdentifier, object aContactFirstName, object aContactMiddleName,
            object aContactLastName, string aPhoneNr1, string aPhoneNr2, string aPhoneNr3)
        {
            try
            {
                string phoneNr1 = aPhoneNr1;
                string phoneNr2 = aPhoneNr2;
                string phoneNr3 = aPhoneNr3;
                string contactIdentifier = aIdentifier.ToString();

                // A row with no identifier or with no phone number at all gives no record. The
                // caller still counts it.
                if ((contactIdentifier == "") ||
                    ((phoneNr1 == "") && (phoneNr2 == "") && (phoneNr3 == "")))
                {
                    return null;
                }

                // A contact number that already belongs to a company is blanked, so that number
                // resolves to the company rather than to the contact. An exact string match is
                // required, so the same number written differently is kept.
                if (!String.IsNullOrEmpty(phoneNr1) && _compPhoneNumbers.Contains(phoneNr1))
                {
                    phoneNr1 = ""; // check if company has a contact with the same number if so don't import
                }

                if (!String.IsNullOrEmpty(phoneNr2) && _compPhoneNumbers.Contains(phoneNr2))
                {
                    phoneNr2 = "";
                }

                if (!String.IsNullOrEmpty(phoneNr3) && _compPhoneNumbers.Contains(phoneNr3))
                {
                    phoneNr3 = "";
                }

                // If every number was taken by a company, the contact is dropped entirely.
                if (phoneNr1 == "" && phoneNr2 == "" && phoneNr3 == "")
                {
                    return null;
                }

                string[] record = new string[7];

                // Creates a displayname out of the first, middle and last name
                record[0] = contactIdentifier;

                string lastName = aContactLastName.ToString();
                string firstName = aContactFirstName.ToString();
                string middleName = aContactMiddleName.ToString();

                // The name is built only when a last name exists. For example, "Jan", "", "Smit"
                // gives "Jan Smit", while an empty last name gives "" even when first and middle
                // names are set.
                if (lastName != "")
                {
                    string displayName = lastName;
                    if (middleName != "")
                        displayName = middleName + " " + displayName;
                    if (firstName != "")
                        displayName = firstName + " " + displayName;
                    record[1] = displayName;
                }
                else
                    record[1] = "";

                // Phonenumbers
                record[2] = phoneNr1;
                record[3] = phoneNr2;
                record[4] = phoneNr3;

                // Popup Uri (link to record)
                if (_efficy11)
                {
                    // Produces, for example, "<Url>/view/Cont/123". Url has already been
                    // normalised in InitializeDatasource.
                    record[5] = mSettings.Url + "/view/Cont/" + contactIdentifier;
                }
                else if (!_efficy11)
                {
                    // For a Url containing ".dll", the link opens the contact through the dialog
                    // page instead of the view path.
                    record[5] = mSettings.Url + "/dialog?page=remote/DialogOperation&action=View('Cont'," +
                                contactIdentifier + ")&close=T";
                }

                // Type of client
                record[6] = "CONT";

                return record;
            }
            catch (Exception e)
            {
                // A failing row is logged and skipped instead of ending the whole import.
                FireLogEvent(TDatasourceLogLevelEnum.Warning, e.Message);
                return null;
            }
        }

        /// <summary>
        /// Creates Company records out of the variables passed on from the form AddDatasourceRowsContacts.
        /// It concatenates the phone numbers which can then be used by the client (addin?) to find the company.
        /// </summary>
        /// <param name="aIdentifier">company identification</param>
        /// <param name="aContactName">name of company</param>
        /// <param name="aPhoneNr1">first phone number of company</param>
        /// <param name="aPhoneNr2">second phone number of company</param>
        /// <param name="aPhoneNr3">third phone number of company</param>
        /// <returns>Metadata of Company's records (see Record structure)</returns>
        protected string[] ContactRecordCompany(object aIdentifier, object aContactName, string aPhoneNr1,
            string aPhoneNr2, string aPhoneNr3)
        {
            try
            {
                string phoneNr1 = aPhoneNr1;
                string phoneNr2 = aPhoneNr2;
                string phoneNr3 = aPhoneNr3;
                string contactIdentifier = aIdentifier.ToString();
                string displayName = aContactName.ToString();

                // As with contacts, an empty identifier or three empty numbers gives no record,
                // and those numbers are not recorded as company numbers.
                if ((contactIdentifier == "") ||
                    ((phoneNr1 == "") && (aPhoneNr2 == "") && (aPhoneNr3 == "")))
                {
                    return null;
                }

                // Each non-empty company number is recorded here so contacts sharing it are
                // blanked later. The list grows on every pass over the companies.
                if (!String.IsNullOrEmpty(phoneNr1))
                    _compPhoneNumbers.Add(phoneNr1);

                if (!String.IsNullOrEmpty(phoneNr2))
                    _compPhoneNumbers.Add(phoneNr2);

                if (!String.IsNullOrEmpty(phoneNr3))
                    _compPhoneNumbers.Add(phoneNr3);

                string[] record = new string[7];

                // Identification
                record[0] = contactIdentifier;

                // Displayname
                record[1] = displayName;

                // Phonenumbers
                record[2] = phoneNr1;
                record[3] = phoneNr2;
                record[4] = phoneNr3;

                // Popup Uri (link to record)
                if (_efficy11)
                {
                    // Produces, for example, "<Url>/view/Comp/45".
                    record[5] = mSettings.Url + "/view/Comp/" + contactIdentifier;
                }
                else if (!_efficy11)
                {
                    record[5] = mSettings.Url + "/dialog?page=remote/DialogOperation&action=View('Comp'," +
                                contactIdentifier + ")&close=T";
                }

                // Type of client
                record[6] = "COMP";

                return record;
            }
            catch (Exception e)
            {
                // A failing row is logged and skipped; its numbers may already have been recorded.
                FireLogEvent(TDatasourceLogLevelEnum.Warning, e.Message);
                return null;
            }
        }

        /// <summary>
        /// Creates the datasource fields.
        /// </summary>
        protected override void CreateDatasourceFields()
        {
            // Add the fields that should be available for the integration
            AddDatasourceField(new TDatasourceField()
                {Identifier = "Identifier", FieldLabel = "Identifier", FieldType = TDatasourceFieldTypeEnum.Custom});
            // Field order must match the record array indices 0 to 6 built in ContactRecordPerson
            // and ContactRecordCompany.
            AddDatasourceField(new TDatasourceField()
                {Identifier = "DisplayName", FieldLabel = "DisplayName", FieldType = TDatasourceFieldTypeEnum.Name});
            AddDatasourceField(new TDatasourceField()
                {Identifier = "PhoneNumber1", FieldLabel = "PhoneNumber1", FieldType = TDatasourceFieldTypeEnum.PhoneNumber});
            AddDatasourceField(new TDatasourceField()
                {Identifier = "PhoneNumber2", FieldLabel = "PhoneNumber2", FieldType = TDatasourceFieldTypeEnum.PhoneNumber});
            AddDatasourceField(new TDatasourceField()
                {Identifier = "PhoneNumber3", FieldLabel = "PhoneNumber3", FieldType = TDatasourceFieldTypeEnum.PhoneNumber});
            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "PopUpUri", FieldLabel = "PopUpUri",
                FieldType = TDatasourceFieldTypeEnum.Uri
            });
            AddDatasourceField(new TDatasourceField()
                {Identifier = "Type", FieldLabel = "Type", FieldType = TDatasourceFieldTypeEnum.Custom});
        }

        /// <summary>
        /// Initializes the datasource used to import the data. Also checks for false URL's.
        /// </summary>
        /// <param name="aJsonDatasourceSettings">JSON settings (defined in TEfficyDatasourceSettings) used to connect to the Efficy database</param>
        /// <param name="aFullImport">true when importing for the first time</param>
        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);
            // Settings JSON maps to UserName, Url and PassWord. A JSON "null" deserialises to null
            // and is rejected below.
            mSettings = JsonConvert.DeserializeObject<TEfficyDatasourceSettings>(aJsonDatasourceSettings);
            if (mSettings == null)
            {
                throw new ArgumentException("Invalid settings.");
            }

            // Check URL
            if (mSettings.Url.EndsWith("/"))
            {
                // Only one trailing slash is removed. This keeps appended paths such as "/crm" and
                // "/SOAP" from producing "//".
                mSettings.Url = mSettings.Url.Remove(mSettings.Url.Length - 1);
            }

            // A Url containing ".dll" switches to the dialog-style popup links and is not given
            // the "/crm" suffix.
            if (mSettings.Url.Contains(".dll"))
            {
                _efficy11 = false;
            }
            else if (!mSettings.Url.EndsWith("crm"))
            {
                // Every other Url is made to end in "crm", for example "host/x" becomes
                // "host/x/crm".
                mSettings.Url = mSettings.Url + "/crm";
            }

            // get database
            if (!mSettings.Url.StartsWith("http"))
            {
                _database = mSettings.Url.Split('.')[0];
                mSettings.Url = "https://" + mSettings.Url;
            }
            else if (mSettings.Url.StartsWith("http://"))
            {
                var httpurl = mSettings.Url.Remove(0, 7);
                _database = httpurl.Split('.')[0];
            }
            else if (mSettings.Url.StartsWith("https://"))
            {
                var httpurl = mSettings.Url.Remove(0, 8);
                _database = httpurl.Split('.')[0];
            }
            else
            {
                throw new ArgumentException("Invalid Url.");
            }
        }

        /// <summary>
        /// Gets the total number of records in Efficy.
        /// </summary>
        /// <returns>number of companies plus number of contacts</returns>
        protected override int? GetTotal()
        {
            int companyCount = 0;
            int personCount = 0;
            // This performs both SOAP calls and keeps the raw responses in _companiesResponse and
            // _contactsResponse for AddDatasourceRowsContacts.
            LoginCompany();
            XDocument companiesDoc = XDocument.Parse(_companiesResponse);
            IEnumerable<string> companyRows = from c in companiesDoc.Root.Descendants("row")
                select c.Element("K_COMPANY").Value;

            List<string> companies = new List<string>();
            foreach (string company in companyRows)
            {
                companies.Add(company);
            }

            companyCount = companies.Count();

            LoginPerson();
            XDocument contactsDoc = XDocument.Parse(_contactsResponse);
            IEnumerable<string> contactRows = from p in contactsDoc.Root.Descendants("row")
                select p.Element("K_CONTACT").Value;

            List<string> persons = new List<string>();
            foreach (string person in contactRows)
            {
                persons.Add(person);
            }

            personCount = persons.Count();

            // Counts every row returned, including rows that will later be skipped for missing
            // numbers. This matches how countTotal is incremented.
            return companyCount + personCount;
        }

        /// <summary>
        /// Checks if the configuration is correct and that the settings are correct.
        /// This first method checks the COMPANIES table in Efficy. The other method checks the CONTACTS table.
        /// These tables contain the necessary variables to create company and contact objects.
        /// </summary>
        protected void LoginCompany()
        {
            // Each call logs on, runs one SQL query and logs off within a single envelope.
            HttpWebRequest request = (HttpWebRequest) WebRequest.Create(mSettings.Url + "/SOAP?SS_ID=1");
            request.Headers.Add("SOAP:Action");
            request.ContentType = "application/xml;charset=\"utf-8\"";
            request.Accept = "application/xml";
            request.Method = "POST";

            // Database, user and password are escaped so that quotes or ampersands cannot break
            // the attributes. ISNULL turns null phone numbers into '', which the empty-string
            // checks rely on. recordcount caps the rows returned at 500000.
            string strBody =
                "<SOAP-ENV:Envelope " +
                "xmlns:efficy=\"http://www.efficy.com\" " +
                "xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope\"><SOAP-ENV:Body>" +
                "<efficy:logon database =\"" + SecurityElement.Escape(_database) + "\" user = \"" +
                SecurityElement.Escape(mSettings.UserName) + "\" password = \"" +
                SecurityElement.Escape(mSettings.PassWord) + "\"/>" +
                "<efficy:api>" +
                "<datacontainer operation = \"executesqlquery\" recordcount = \"500000\">" +
                "<sql>SELECT K_COMPANY, NAME, ISNULL(PHONE1, '') as PHONE1, ISNULL(PHONE2, '') as PHONE2, ISNULL(PHONE3, '') AS PHONE3 FROM COMPANIES</sql>" +
                "<queryparams></queryparams>" +
                "</datacontainer>" +
                "</efficy:api>" +
                "<efficy:logoff/></SOAP-ENV:Body></SOAP-ENV:Envelope>";

            using (Stream stream = request.GetRequestStream())
            using (StreamWriter streamWriter = new StreamWriter(stream))
            {
                streamWriter.Write(strBody);
            }

            using (WebResponse response = request.GetResponse())
            using (StreamReader streamReader = new StreamReader(response.GetResponseStream()))
            {
                _companiesResponse = streamReader.ReadToEnd();
            }
            // A SOAP fault is raised with the server's own message.
            if (_companiesResponse.Contains("faultstring"))
            {
                var fault = new XmlDocument();
                fault.LoadXml(_companiesResponse);
                var node = fault.GetElementsByTagName("faultstring");
                var message = node[0].InnerText;
                throw new ArgumentException(message);
            }

            // Any occurrence of "Error" in the response, including inside company data, is treated
            // as a failed request.
            if (_companiesResponse.Contains("Error"))
            {
                throw new ArgumentException("Something went wrong. Please check the URL.");
            }
        }

        /// <summary>
        /// Check of the credentials are okay (username and password) and that the database's user has access to read the contacts.
        /// </summary>
        protected void LoginPerson()
        {
            // Same envelope as LoginCompany but queries CONTACTS. Unlike LoginCompany, there is no
            // "Error" check.
            HttpWebRequest request = (HttpWebRequest) WebRequest.Create(mSettings.Url + "/SOAP?SS_ID=1");
            request.Headers.Add("SOAP:Action");
            request.ContentType = "application/xml;charset=\"utf-8\"";
            request.Accept = "application/xml";
            request.Method = "POST";

            string strBody =
                "<SOAP-ENV:Envelope " +
                "xmlns:efficy=\"http://www.efficy.com\" " +
                "xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope\"><SOAP-ENV:Body>" +
                "<efficy:logon database = \"" + SecurityElement.Escape(_database) + "\" user = \"" +
                SecurityElement.Escape(mSettings.UserName) + "\" password = \"" +
                SecurityElement.Escape(mSettings.PassWord) + "\"/>" +
                "<efficy:api>" +
                "<datacontainer operation = \"executesqlquery\" recordcount = \"500000\" >" +
                "<sql>SELECT K_CONTACT, FIRSTNAME, MIDDLENAME, NAME, ISNULL(PHONE1, '') as PHONE1, ISNULL(PHONE2, '') as PHONE2, ISNULL(PHONE3, '') AS PHONE3 FROM CONTACTS</sql>" +
                "<queryparams></queryparams>" +
                "</datacontainer>" +
                "</efficy:api>" +
                "<efficy:logoff/></SOAP-ENV:Body></SOAP-ENV:Envelope>";

            using (Stream stream = request.GetRequestStream())
            using (StreamWriter streamWriter = new StreamWriter(stream))
            {
                streamWriter.Write(strBody);
            }

            using (WebResponse response = request.GetResponse())
            using (StreamReader streamReader = new StreamReader(response.GetResponseStream()))
            {
                _contactsResponse = streamReader.ReadToEnd();
            }
            // A SOAP fault is raised with the server's own message.
            if (_contactsResponse.Contains("faultstring"))
            {
                var fault = new XmlDocument();
                fault.LoadXml(_contactsResponse);
                var node = fault.GetElementsByTagName("faultstring");
                var message = node[0].InnerText;
                throw new ArgumentException(message);
            }
        }
    }
}
