/*
 * Pulls customer and employee contact records from the QuickBooks Online REST API and turns them
 * into flat string rows for the datasource framework. InitializeDatasource parses the saved JSON
 * settings and picks the sandbox or production base URL, and it has to run before any rows are
 * fetched. GetTokens trades a refresh token for a new access token at the OAuth token endpoint and
 * stores both in the inherited token fields. The query requests then send that access token as a
 * bearer header. AddDatasourceRows pages through customers first and employees after, 100 entries
 * per query, keeping positions and done flags in fields so each call resumes where the last one
 * stopped.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using BravaLor.Datasource2; // Import default class names
using Newtonsoft.Json;
using System.Linq;
using System.Threading;
using System.Text;

namespace RUCS2017DatasourceQuickbooks
{
  // Quickbooks Datasource class

  // Settings that we save for this datasource
  public class QuickbooksSetting
  {
    /// <summary>
    /// When true, InitializeDatasource chooses the sandbox base URL; when the key is absent from
    /// the settings JSON, the production URL is used.
    /// </summary>
    public bool SandBox { get; set; } = false;
    public string AccessToken { get; set; }
    public string RefreshToken { get; set; }
    /// <summary>
    /// Required: InitializeDatasource throws if this is null or empty, and it becomes the path
    /// segment after the base URL in every query.
    /// </summary>
    public string CompanyId { get; set; }
  }

  /// <summary>
  /// Body of the token endpoint reply; the snake_case property names match the JSON keys, so
  /// Json.NET fills them without attributes.
  /// </summary>
  public class QuickbooksGetResponseSetting
  {
    public string refresh_token { get; set; }

    public string access_token { get; set; }
  }

  /// <summary>
  /// Top level of a query reply. Each query method reads only the list for its own entity, and a
  /// missing list is treated as an empty page.
  /// </summary>
  public class QuickbooksGetResponse
  {
    public QuickbooksGetResponseQuery QueryResponse { get; set; }
  }

  public class QuickbooksGetResponseQuery
  {
    public List<QuickbooksGetResponseQueryCustomer> Customer { get; set; }
    public List<QuickbooksGetResponseQueryEmployee> Employee { get; set; }
  }

  public class QuickbooksGetResponseQueryCustomer
  {
    public string Id { get; set; }
    
    public string GivenName { get; set; }

    public string FamilyName { get; set; }

    public string CompanyName { get; set; }

    /// <summary>
    /// PrimaryPhone, Mobile and AlternatePhone share one type because each only carries the
    /// free-form number used for a row's Phone column.
    /// </summary>
    public QuickbooksGetResponseQueryCustomerPrimaryPhone PrimaryPhone { get; set; }

    public QuickbooksGetResponseQueryCustomerPrimaryEmailAddr PrimaryEmailAddr { get; set; }

    /// <summary>
    /// Only the billing address feeds the Address, City and Country columns, with
    /// CountrySubDivisionCode going into Country.
    /// </summary>
    public QuickbooksGetResponseQueryCustomerAddress BillAddr { get; set; }
    
    public QuickbooksGetResponseQueryCustomerPrimaryPhone Mobile { get; set; }

    public QuickbooksGetResponseQueryCustomerPrimaryPhone AlternatePhone { get; set; }
  }

  public class QuickbooksGetResponseQueryCustomerPrimaryPhone
  {
    public string FreeFormNumber { get; set; }
  }

  public class QuickbooksGetResponseQueryCustomerPrimaryEmailAddr
  {
    public string Address { get; set; }
  }

  public class QuickbooksGetResponseQueryCustomerAddress
  {
    public string Line1 { get; set; }

    public string City { get; set; }

    public string CountrySubDivisionCode { get; set; }
  }

  public class QuickbooksGetResponseQueryEmployee
  {
    /// <summary>
    /// Mapped the same way as the customer billing address: Line1 to Address, City to City,
    /// CountrySubDivisionCode to Country.
    /// </summary>
    public QuickbooksGetResponseQueryEmployeeAddress PrimaryAddr { get; set; }

    public string Id { get; set; }

    public string GivenName { get; set; }

    public string FamilyName { get; set; }

    public QuickbooksGetResponseQueryEmployeePhone PrimaryPhone { get; set; }
  }

  public class QuickbooksGetResponseQueryEmployeeAddress
  {
    public string Line1 { get; set; }

    public string City { get; set; }

    public string CountrySubDivisionCode { get; set; }
  }
  
  public class QuickbooksGetResponseQueryEmployeePhone
  {
    public string FreeFormNumber { get; set; }
  }

#region Datasource
  /// <summary>
  /// Derives from the OAuth datasource base, which supplies the access and refresh token fields and
  /// the log and progress event helpers used here.
  /// </summary>
  public class TDatasourceQuickbooks : TDatasourceBaseOAuth
  {
    private const string cClientId = "YOUR_CLIENT_ID";
    private const string cClientSecret = "YOUR_CLIENT_SECRET";   

    /// <summary>
    /// Null until InitializeDatasource runs, so both query methods depend on initialization having
    /// happened first.
    /// </summary>
    private QuickbooksSetting mSetting;
    /// <summary>
    /// Base URL ending in the company path; each query appends the CompanyId and the query string
    /// to it.
    /// </summary>
    private string mUrl = "";
    /// <summary>
    /// Set once a customer page comes back with no entries; after that, AddDatasourceRows skips
    /// customers and moves on to employees.
    /// </summary>
    private bool mCustomerDone = false;
    /// <summary>
    /// Counts customer entries read, not rows. A customer with three distinct phones adds 1 here
    /// and 3 rows; one with no phone adds 1 and no rows.
    /// </summary>
    private int mCustomerFound = 0;
    /// <summary>
    /// 1-based start position of the next customer page; grows by 100 after each page that had
    /// entries.
    /// </summary>
    private int mCustomerStart = 1;

    private bool mEmployeeDone = false;
    /// <summary>
    /// Counts only employees that produced a row, that is, those with a primary phone.
    /// </summary>
    private int mEmployeeFound = 0;
    private int mEmployeeStart = 1;
    /// <summary>
    /// Name of this datasource: Printed in the trace log 
    /// </summary>
    /// <returns>The Name of the datasource</returns>
    protected override string DatasourceCaption() { return "QuickBooks"; }

    /// <summary>
    /// This function gets the access token with a refresh token.
    /// On fail an exception is thrown
    /// </summary>
    protected override string GetTokens(string aRefreshToken)
    {
      // Posts the refresh grant to the OAuth token endpoint with a 5 second timeout. A non-success
      // status makes GetResponse throw a WebException, which reaches the caller unhandled.
      var httpWebRequest = (HttpWebRequest)WebRequest.Create("https://oauth.platform.intuit.com/oauth2/v1/tokens/bearer");
      httpWebRequest.Accept = "application/json";
      httpWebRequest.ContentType = "application/x-www-form-urlencoded";
      httpWebRequest.Method = "POST";

      var postData = "grant_type=refresh_token&refresh_token=" + aRefreshToken + "&redirect_uri=https://auth.datasource.example/webapi/oauth2";

      httpWebRequest.Timeout = 5000; // 5 secs

      // This is the HTTP Basic client credential: the client id and secret joined by a colon and
      // Base64 encoded. Headers are set before the body is written, since writing starts the request.
      byte[] bytes = System.Text.Encoding.ASCII.GetBytes(cClientId + ":" + cClientSecret);

      httpWebRequest.Headers["Authorization"] = "Basic " + Convert.ToBase64String(bytes);

      using (var streamWriter = httpWebRequest.GetRequestStream())
      {
        byte[] byteArray = Encoding.UTF8.GetBytes(postData);
        streamWriter.Write(byteArray, 0, byteArray.Length);
      }

      using (var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
      using (var responseStream = httpResponse.GetResponseStream())
      using (var streamReader = new StreamReader(responseStream))
      {
        var result = streamReader.ReadToEnd();

        // If the body deserializes to null, the stored tokens stay as they were and the previous
        // access token is returned.
        var response = JsonConvert.DeserializeObject<QuickbooksGetResponseSetting>(result);

        // Save in memory
        if (response != null)
        {
          mAccessToken = response.access_token;
          // Both tokens are replaced from the reply, so the next refresh uses the refresh token
          // just returned.
          mRefreshToken = response.refresh_token;
        }
      }

      return mAccessToken;
    }

    /// <summary>
    /// Build a list on datasource rows containing all information about the Clients
    /// </summary>
    protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
    {
      try
      {
        // Customer pages are fetched until the list holds aRequestSize rows or no customers are
        // left. One page can add up to 300 rows (100 customers with three phones each), so aList
        // may end larger than aRequestSize.
        while (aList.Count < aRequestSize && !mCustomerDone)
        {
          AddDatasourceRowsCustomers(aList);
          // Report progress
          FireProgressInfoEvent(TDatasourceStatusEnum.DownloadData, mCustomerFound, aTotal);
        }
      }
      catch (Exception e)
      {
        // Request and parse failures land here. The message keeps the inner exception text, is
        // logged at trace level and is rethrown as a plain Exception, so the caller gets the
        // message only.
        string lMessage = "Error querying customer: " + e.Message + ". " + (e.InnerException != null ? e.InnerException.Message : "");
        FireLogEvent(TDatasourceLogLevelEnum.Trace, lMessage);
        throw new Exception(lMessage);
      }

      try
      {
        // The customer loop only stops early when the list is full, so this loop runs only after
        // customers are done. Employees therefore always follow every customer.
        while (aList.Count < aRequestSize && !mEmployeeDone)
        {
          AddDatasourceRowsEmployee(aList);
          // Report progress
          FireProgressInfoEvent(TDatasourceStatusEnum.DownloadData, mEmployeeFound, aTotal);
        }
      }
      catch (Exception e)
      {
        string lMessage = "Error querying employee: " + e.Message + ". " + (e.InnerException != null ? e.InnerException.Message : "");
        FireLogEvent(TDatasourceLogLevelEnum.Trace, lMessage);
        throw new Exception(lMessage);
      }

      // Reports entries read from both sources, not rows: for example, 250 customers and 12
      // employees with a phone give 262.
      aIndex = mCustomerFound + mEmployeeFound;

      // More to come?
      return !mCustomerDone || !mEmployeeDone;
    }

    /// <summary>
    /// Fetches one page of up to 100 customers starting at mCustomerStart and appends one row per
    /// distinct phone number to aList.
    /// </summary>
    protected void AddDatasourceRowsCustomers(List<string[]> aList)
    {
      #region Create API call
      // For example, with mCustomerStart at 101 the query is: select * from Customer startposition
      // 101 maxresults 100.
      var httpWebRequest = (HttpWebRequest)WebRequest.Create(mUrl + mSetting.CompanyId + "/query?query=select * from Customer startposition " + mCustomerStart + " maxresults 100");

      // Uses the access token held by the base class, as set by GetTokens.
      httpWebRequest.Headers.Add("Authorization", "Bearer " + mAccessToken);
      httpWebRequest.Accept = "application/json";
      httpWebRequest.Method = "GET";

      httpWebRequest.Timeout = 5000; // 5 secs
      #endregion API call

      #region Parse API call
      bool lClientsAvailable = false;

      using (var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
      using (var responseStream = httpResponse.GetResponseStream())
      using (var streamReader = new StreamReader(responseStream))
      {
        var result = streamReader.ReadToEnd();

        QuickbooksGetResponse pResponse = JsonConvert.DeserializeObject<QuickbooksGetResponse>(result);
        var lQueryResponse = pResponse.QueryResponse;
        // A missing QueryResponse or Customer list is how an empty page shows up; it leaves
        // lClientsAvailable false and ends customer paging.
        if (lQueryResponse != null && lQueryResponse.Customer != null)
        {
          foreach (var lCustomer in lQueryResponse.Customer)
          {
            // Set for any entry, even a null one, so a page of only null entries still advances
            // paging rather than stopping it.
            lClientsAvailable = true;
            // An error on one entry is logged and that entry is skipped, so one bad customer does
            // not abort the rest of the page.
            try
            {
              if (lCustomer != null)
              {
                // The set drops duplicates: if the primary and mobile numbers are the same string,
                // one row is emitted, not two.
                HashSet<string> lPhones = new HashSet<string>();
                if (lCustomer.PrimaryPhone != null && !string.IsNullOrEmpty(lCustomer.PrimaryPhone.FreeFormNumber))
                {
                  lPhones.Add(lCustomer.PrimaryPhone.FreeFormNumber);
                }
                if (lCustomer.Mobile != null && !string.IsNullOrEmpty(lCustomer.Mobile.FreeFormNumber))
                {
                  lPhones.Add(lCustomer.Mobile.FreeFormNumber);
                }
                if (lCustomer.AlternatePhone != null && !string.IsNullOrEmpty(lCustomer.AlternatePhone.FreeFormNumber))
                {
                  lPhones.Add(lCustomer.AlternatePhone.FreeFormNumber);
                }
                mCustomerFound++;
                string lEmail = "";
                if (lCustomer.PrimaryEmailAddr != null && !string.IsNullOrEmpty(lCustomer.PrimaryEmailAddr.Address))
                {
                  lEmail = lCustomer.PrimaryEmailAddr.Address;
                }
                string lAddress = "";
                string lCity = "";
                string lCountry = "";
                if (lCustomer.BillAddr != null)
                {
                  lAddress = lCustomer.BillAddr.Line1 != null ? lCustomer.BillAddr.Line1 : "";
                  lCity = lCustomer.BillAddr.City != null ? lCustomer.BillAddr.City : "";
                  lCountry = lCustomer.BillAddr.CountrySubDivisionCode != null ? lCustomer.BillAddr.CountrySubDivisionCode : "";
                }

                // A customer with no phone gets no row at all; each distinct number yields a full
                // row with the same other columns.
                foreach (string lPhone in lPhones)
                {
                  // Columns line up one to one with the fields in CreateDatasourceFields.
                  // DisplayName joins given and family name and trims, so given name Ann with a
                  // null family name gives Ann, and both null give an empty string.
                  List<string> lRecord = new List<string>
                  {
                    lPhone, // "Phone"
                    (lCustomer.GivenName + " " + lCustomer.FamilyName).Trim(), // "DisplayName"
                    lCustomer.CompanyName != null ? lCustomer.CompanyName : "", // "Organization"
                    lEmail, // "Email"
                    lAddress, // "Address"
                    lCity, // "City"
                    lCountry, // "Country"
                    "https://app.qbo.intuit.com/app/customerdetail?nameId=" + lCustomer.Id, // Popup URI
                  };

                  // Every value is non-null here, since nulls were replaced by empty strings above
                  // and string concatenation turns null into empty, so Trim cannot fail.
                  aList.Add(lRecord.Select(d => d.Trim()).ToArray());
                }
              }
            }
            catch (Exception e)
            {
              // The message gives the page start position, not the position of the failing entry.
              FireLogEvent(TDatasourceLogLevelEnum.Trace, "Error reading company from index " + mCustomerStart + ". " + e.Message);
            }
          }
        }
      }

      // Paging stops at the first page with no entries. For example, 230 customers take pages at
      // 1, 101 and 201, then a fourth, empty request at 301 sets the done flag.
      if (lClientsAvailable)
      {
        // Continue with next 100
        mCustomerStart += 100;
      }
      else
      {
        mCustomerDone = true;
      }      
      #endregion Parse API call
    }

    /// <summary>
    /// Uses the same paging scheme as customers, but only employees with a primary phone produce a
    /// row, and at most one row each.
    /// </summary>
    protected void AddDatasourceRowsEmployee(List<string[]> aList)
    {
      #region Create API call
      var httpWebRequest = (HttpWebRequest)WebRequest.Create(mUrl + mSetting.CompanyId + "/query?query=select * from Employee startposition " + mEmployeeStart + " maxresults 100");

      httpWebRequest.Headers.Add("Authorization", "Bearer " + mAccessToken);
      httpWebRequest.Accept = "application/json";
      httpWebRequest.Method = "GET";

      httpWebRequest.Timeout = 5000; // 5 secs
      #endregion API call

      #region Parse API call
      bool lEmployeesAvailable = false;

      using (var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
      using (var responseStream = httpResponse.GetResponseStream())
      using (var streamReader = new StreamReader(responseStream))
      {
        var result = streamReader.ReadToEnd();

        QuickbooksGetResponse pResponse = JsonConvert.DeserializeObject<QuickbooksGetResponse>(result);
        var lQueryResponse = pResponse.QueryResponse;
        if (lQueryResponse != null && lQueryResponse.Employee != null)
        {
          foreach (var lEmployee in lQueryResponse.Employee)
          {
            lEmployeesAvailable = true;
            try
            {
              if (lEmployee != null)
              {                
                // Employees without a primary phone are skipped and are not counted in
                // mEmployeeFound.
                if (lEmployee.PrimaryPhone != null && !string.IsNullOrEmpty(lEmployee.PrimaryPhone.FreeFormNumber))
                {
                  mEmployeeFound++;
                  string lPhone = lEmployee.PrimaryPhone.FreeFormNumber;
                  string lEmail = "";
                  string lAddress = "";
                  string lCity = "";
                  string lCountry = "";
                  if (lEmployee.PrimaryAddr != null)
                  {
                    lAddress = lEmployee.PrimaryAddr.Line1 != null ? lEmployee.PrimaryAddr.Line1 : "";
                    lCity = lEmployee.PrimaryAddr.City != null ? lEmployee.PrimaryAddr.City : "";
                    lCountry = lEmployee.PrimaryAddr.CountrySubDivisionCode != null ? lEmployee.PrimaryAddr.CountrySubDivisionCode : "";
                  }

                  // Organization and Email are always empty for employees, and the popup link
                  // points at the employee detail page rather than the customer one.
                  List<string> lRecord = new List<string>
                  {
                    lPhone, // "Phone"
                    (lEmployee.GivenName + " " + lEmployee.FamilyName).Trim(), // "DisplayName"
                    "", // "Organization"
                    lEmail, // "Email"
                    lAddress, // "Address"
                    lCity, // "City"
                    lCountry, // "Country"
                    "https://app.qbo.intuit.com/app/employeedetail?nameId=" + lEmployee.Id, // Popup URI
                  };

                  aList.Add(lRecord.Select(d => d.Trim()).ToArray());
                }
              }
            }
            catch (Exception e)
            {
              FireLogEvent(TDatasourceLogLevelEnum.Trace, "Error reading employee on index " + mEmployeeStart + ". " + e.Message);
            }
          }
        }
      }

      // Same stop rule as for customers: an empty page ends employee paging and makes
      // AddDatasourceRows report no more data once customers are done too.
      if (lEmployeesAvailable)
      {
        // Continue with next 100
        mEmployeeStart += 100;
      }
      else
      {
        mEmployeeDone = true;
      }
      #endregion Parse API call
    }

    /// <summary>
    /// Generates the field layout
    /// </summary>
    protected override void CreateDatasourceFields()
    {
      // Field order here sets the column positions both row builders follow, from Phone first to
      // the popup URI last.
      base.AddDatasourceField(new TDatasourceField() { Identifier = "Phone", FieldLabel = "Phone", FieldType = TDatasourceFieldTypeEnum.PhoneNumber, Disabled = false });
      base.AddDatasourceField(new TDatasourceField() { Identifier = "DisplayName", FieldLabel = "DisplayName", FieldType = TDatasourceFieldTypeEnum.Name, Disabled = false }); // Field type 'Name' for Display name
      base.AddDatasourceField(new TDatasourceField() { Identifier = "Organization", FieldLabel = "Organization", FieldType = TDatasourceFieldTypeEnum.Organization, Disabled = false });
      base.AddDatasourceField(new TDatasourceField() { Identifier = "Email", FieldLabel = "Email", FieldType = TDatasourceFieldTypeEnum.Email, Disabled = false });
      base.AddDatasourceField(new TDatasourceField() { Identifier = "Address", FieldLabel = "Address", FieldType = TDatasourceFieldTypeEnum.Address, Disabled = false });
      base.AddDatasourceField(new TDatasourceField() { Identifier = "City", FieldLabel = "City", FieldType = TDatasourceFieldTypeEnum.City, Disabled = false });
      base.AddDatasourceField(new TDatasourceField() { Identifier = "Country", FieldLabel = "Country", FieldType = TDatasourceFieldTypeEnum.Country, Disabled = false });
      base.AddDatasourceField(new TDatasourceField() { Identifier = "PopUpUri", FieldLabel = "PopUpUri", FieldType = TDatasourceFieldTypeEnum.Uri, Disabled = false });
    }

    /// <summary>
    /// Initializes the quickbooks datasource
    /// </summary>
    protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
    {
      // First call base function!
      base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);
      // Runs after base initialization; a null result is rejected just below with an
      // ArgumentException.
      mSetting = JsonConvert.DeserializeObject<QuickbooksSetting>(aJsonDatasourceSettings);

      // Just for sure
      if (mSetting == null)
      {
        // Make sure we generate an error
        throw new ArgumentException("Invalid Quickbooks Datasource settings");
      }

      // Required setting
      if (string.IsNullOrEmpty(mSetting.CompanyId))
      {
        // Make sure we generate an error
        throw new ArgumentException("Missing setting CompanyId");
      }

      // Set the root URL
      mUrl = mSetting.SandBox ? "https://sandbox-quickbooks.api.intuit.com/v3/company/" : "https://quickbooks.api.intuit.com/v3/company/";
    }
  }
#endregion
}
