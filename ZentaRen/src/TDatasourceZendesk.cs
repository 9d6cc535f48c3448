/*
 * Imports a Zendesk account's users as phone-lookup rows for the BravaLor datasource base class.
 * InitializeDatasource checks the JSON settings, turns the account URL into an /api/v2 base and
 * sets the first organizations and users page URLs. Each AddDatasourceRows call first pages
 * through the organizations into an id-to-name map, so users can be matched to their organization.
 * It then pages through users until the request size is reached or no pages are left, turning
 * users that have a phone into eight-column rows. Every HTTP call goes through ZendeskHttpGet,
 * which adds Basic authentication and waits and retries on 500 and 429 responses.
 */
using BravaLor.Datasource2;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Runtime.CompilerServices;

namespace ZentaRen
{
 public class TZendeskDatasourceSettings
 {
  public string UserName { get; set; }
  public string Password { get; set; }
  public string Url { get; set; }
  public string ApiKey { get; set; }
 }

 public class TDatasourceZendesk : TDatasourceBase
 {
  TZendeskDatasourceSettings mSettings = null;
  /// <summary>
  /// Holds the next page URL to fetch. An empty or null value means paging has finished. Each
  /// response's next_page replaces it.
  /// </summary>
  string mNextOrganizationsUrl = "";
  string mNextUsersUrl = "";
  string mBaseUrl = "";
  /// <summary>
  /// Counts every user read, with or without a phone. It feeds progress reports and aIndex.
  /// </summary>
  int mUserCount = 0;
  /// <summary>
  /// Maps organization id to name, so user rows can show their organization.
  /// </summary>
  Dictionary<long, string> mOrganizations = new Dictionary<long, string>();

  protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
  {
   int ticks = Environment.TickCount;

   // load organizations into ram first
   if (!string.IsNullOrEmpty(IntegrationGuid))
   {
    try
    {
     // All organization pages are fetched in the first call. Later calls find the URL empty and
     // skip this loop.
     while (!string.IsNullOrEmpty(mNextOrganizationsUrl))
     {
      GetOrganizations();

      int newticks = Environment.TickCount;
      // inform datasource api every second
      if (newticks >= ticks + 1000)
      {
        ticks = newticks;
        FireProgressInfoEvent(TDatasourceStatusEnum.DownloadData, mOrganizations.Count, aTotal);
      }
     }
     FireLogEvent(TDatasourceLogLevelEnum.Info, "Zendesk organizations query finished with " + mOrganizations.Count + " items");
    }
    catch (Exception Ex)
    {
     FireLogEvent(TDatasourceLogLevelEnum.Error, "Error querying organizations. Url=" + mNextOrganizationsUrl + ", Error=" + Ex.Message);
     Failed = true;
     throw;
    }
   }
   
   try
   {
    // The list size is checked only between pages, so a whole 100-user page can push it past
    // aRequestSize. For example, a request size of 150 can return up to 200 rows.
    while ((aList.Count < aRequestSize) && !string.IsNullOrEmpty(mNextUsersUrl))
    {
     AddDatasourceRowsUsers(aList);

     int newticks = Environment.TickCount;
     // inform datasource api every second
     if (newticks >= ticks + 1000)
     {
       ticks = newticks;
       FireProgressInfoEvent(TDatasourceStatusEnum.DownloadData, mOrganizations.Count + mUserCount, aTotal);
     }
     if (string.IsNullOrEmpty(mNextUsersUrl))
     {
     FireLogEvent(TDatasourceLogLevelEnum.Info, "Zendesk users query finished with " + mUserCount + " items");
     }
    }
   }
   catch (Exception Ex)
   {
    FireLogEvent(TDatasourceLogLevelEnum.Error, "Error querying persons: " + Ex.Message);
    Failed = true;
    throw;
   }
   // aIndex reports users read, which includes users left out for having no phone.
   aIndex = mUserCount;
   // return true when there are more users to get
   return !string.IsNullOrEmpty(mNextUsersUrl);
  }

  protected void AddDatasourceRowsUsers(List<string[]> aList)
  {
   HttpWebResponse myWebResponse = ZendeskHttpGet(mNextUsersUrl);
   using (var sr = new StreamReader(myWebResponse.GetResponseStream()))
   {
    string responseText = sr.ReadToEnd();
    JObject result = JObject.Parse(responseText);
    JArray userarray = (JArray)result["users"];
    foreach (JToken item in userarray)
    {
     JObject obj = (JObject)item;

     mUserCount++;
     string phone = (string)obj["phone"];
     if (!string.IsNullOrEmpty(phone))
     {
      string id = (string)obj["id"];
      string name = (string)obj["name"];
      string org = "";
      // A missing or null organization_id makes the long cast throw, and org is then set to empty.
      // An id not in the map leaves org null, which the ?? below turns into "".
      try
      {
       mOrganizations.TryGetValue((long)obj["organization_id"], out org);
      }
      catch
      {
       org = "";
      }
      string email = (string)obj["email"];
      // Links the caller-lookup popup to the user's assigned tickets in the agent interface, built
      // from the account's address without the API path.
      string popupUrl = mBaseUrl.Replace("/api/v2", "") + "/agent/users/" + id + "/assigned_tickets";
      // The column order must match the field order in CreateDatasourceFields.
      var row = new List<string>();

      row.Add(id ?? "");
      row.Add(phone);
      row.Add(name ?? "");
      row.Add(org ?? "");
      row.Add(email ?? "");
      row.Add(popupUrl ?? "");
      row.Add("Phone");
      row.Add("User");

      aList.Add(row.Select(d => d.Trim()).ToArray());
     }
    }
    // A JSON null next_page is a non-null token whose string cast is null. Either way, the
    // emptiness checks treat paging as finished.
    if (result["next_page"] != null)
    {
     mNextUsersUrl = (string)result["next_page"];
    }
    else
    {
     mNextUsersUrl = "";
    }
   }
  }

  protected override void CreateDatasourceFields()
  {
   // Declares the eight columns, in the same order that AddDatasourceRowsUsers fills each row.
   AddDatasourceField(new TDatasourceField()
   {
    Identifier = "Identifier",
    FieldLabel = "Identifier",
    FieldType = TDatasourceFieldTypeEnum.Custom,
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
    Identifier = "DisplayName",
    FieldLabel = "DisplayName",
    FieldType = TDatasourceFieldTypeEnum.Name,
    Disabled = false
   });
   AddDatasourceField(new TDatasourceField()
   {
    Identifier = "Organization",
    FieldLabel = "Organization",
    FieldType = TDatasourceFieldTypeEnum.Organization,
    Disabled = false
   });
   AddDatasourceField(new TDatasourceField()
   {
    Identifier = "Email",
    FieldLabel = "Email",
    FieldType = TDatasourceFieldTypeEnum.Email,
    Disabled = false
   });
   AddDatasourceField(new TDatasourceField()
   {
    Identifier = "PopUpUri",
    FieldLabel = "PopUpUri",
    FieldType = TDatasourceFieldTypeEnum.Uri,
    Disabled = false
   });
   AddDatasourceField(new TDatasourceField()
   {
    Identifier = "PhoneLabel",
    FieldLabel = "PhoneLabel",
    FieldType = TDatasourceFieldTypeEnum.Custom,
    Disabled = false
   });
   AddDatasourceField(new TDatasourceField()
   {
    Identifier = "Type",
    FieldLabel = "Type",
    FieldType = TDatasourceFieldTypeEnum.Custom,
    Disabled = false
   });
  }

  protected void GetOrganizations()
  {
   HttpWebResponse myWebResponse = ZendeskHttpGet(mNextOrganizationsUrl);
   using (var sr = new StreamReader(myWebResponse.GetResponseStream()))
   {
    string responseText = sr.ReadToEnd();
    JObject result = JObject.Parse(responseText);
    JArray orgarray = (JArray)result["organizations"];
    foreach (JToken item in orgarray)
    {
     JObject obj = (JObject)item;
     // Organizations without an id or a name are left out of the map.
     if ((obj["id"] != null) && (obj["name"] != null))
     {
      mOrganizations.Add((long)obj["id"], (string)obj["name"]);
     }
    }
    if (result["next_page"] != null)
    {
     mNextOrganizationsUrl = (string)result["next_page"];
    }
    else
    {
     mNextOrganizationsUrl = "";
    }
   }
  }

  protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
  {
   base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

   // Settings come from the same JSON that the base class receives. The properties match by name.
   mSettings = JsonConvert.DeserializeObject<TZendeskDatasourceSettings>(aJsonDatasourceSettings);
   if (mSettings == null)
   {
    throw new ArgumentException("Invalid Zendesk settings.");
   }
   if (string.IsNullOrEmpty(mSettings.Url))
   {
    throw new ArgumentNullException("Url");
   }
   if (string.IsNullOrEmpty(mSettings.UserName))
   {
    throw new ArgumentNullException("UserName");
   }
   // Either credential is enough. ZendeskHttpGet uses ApiKey when it is present.
   if (string.IsNullOrEmpty(mSettings.Password) && string.IsNullOrEmpty(mSettings.ApiKey))
   {
    throw new ArgumentNullException("Password/ApiKey");
   }

   MakeBaseUrl(mSettings.Url);

   // Both lists start at page one with 100 items per page. Each response's next_page sets the URLs
   // after that.
   mNextOrganizationsUrl = mBaseUrl + "/organizations?per_page=100";
   mNextUsersUrl = mBaseUrl + "/users?per_page=100";
  }

  protected void MakeBaseUrl(string aSettingsUrl)
  {
   // settings.Url = https://deskaccount.zendesk.com
   // baseUrl = https://deskaccount.zendesk.com/api/v2
   // but string could also be https://www.deskaccount.zendesk.com/agent

   mBaseUrl = aSettingsUrl.ToLower();
   // The input was lowercased first, so only lowercase schemes need checking here.
   if (mBaseUrl.StartsWith("http://"))
   {
    mBaseUrl = mBaseUrl.Replace("http://", "https://");
   }
   if (!mBaseUrl.StartsWith("https://"))
   {
    mBaseUrl = "https://" + mBaseUrl;
   }
   // If the URL has no ".zendesk.com", Split returns the whole string, and the suffix is added
   // after it.
   if (!mBaseUrl.EndsWith("/api/v2"))
   {
    // remove everything after deskaccount.zendesk.com
    mBaseUrl = mBaseUrl.Split(new[] { ".zendesk.com" }, StringSplitOptions.RemoveEmptyEntries)[0] + ".zendesk.com/api/v2";
   }
  }

  protected HttpWebResponse ZendeskHttpGet(string aUrl, int aRateLimitRepeat = 0)
  {
   // The first call passes 0 and each 429 adds one. So calls 0 through 10 each send a request, and
   // the call with 11 throws, which allows up to eleven 30-second waits.
   if (aRateLimitRepeat > 10)
   {
    throw new Exception("Zendesk url " + aUrl + " returned 429-TooManyRequests over ten times in a row, waiting 30 seconds each time.");
   }
   var Request = (HttpWebRequest)WebRequest.Create(aUrl);
   Request.Accept = "application/json";
   Request.ContentType = "application/json";
   Request.Method = "GET";
   Request.Timeout = 60000;

   HttpWebResponse Response;

   // using an apikey allows two-factor-authentication
   if (!string.IsNullOrEmpty(mSettings.ApiKey))
   {
    // The username with a "/token" suffix is Zendesk's Basic-auth form for API tokens.
    var Credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format("{0}/token:{1}", mSettings.UserName, mSettings.ApiKey)));
    Request.Headers.Add("Authorization", "Basic " + Credentials);
   }
   else
   {
    var Credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format("{0}:{1}", mSettings.UserName, mSettings.Password)));
    Request.Headers.Add("Authorization", "Basic " + Credentials);
   }
   try
   {
    Response = (HttpWebResponse)Request.GetResponse();
   }
   catch (WebException webException) when(webException.Status == WebExceptionStatus.ProtocolError)
   {
    if (webException.Response is HttpWebResponse ErrorResponse)
    {
     switch (ErrorResponse.StatusCode)
     {
      // ZENDESK rate limits are too strict. Request is often retried on errors.
      case HttpStatusCode.InternalServerError:
       ErrorResponse.Close();
       Thread.Sleep(10000);
       // A single retry after 10 seconds as a new request with the same headers; a second failure
       // here is not caught and propagates to the caller.
       Response = (HttpWebResponse)CopyRequest(Request).GetResponse();
       break;

      // ZENDESK rate limit are too strict. Request is often retried on errors.
      case (HttpStatusCode)429:
       FireLogEvent(TDatasourceLogLevelEnum.Info, "Zendesk url " + aUrl + " returned 429-TooManyRequests. Waiting 30 seconds.");
       ErrorResponse.Close();
       Thread.Sleep(30000);
       // The retry calls this method again with a higher count, so it builds fresh request headers
       // and checks the limit again.
       Response = ZendeskHttpGet(aUrl, aRateLimitRepeat + 1);
       break;

      // Any other status, such as 401 or 404, is rethrown to the caller, which logs it and marks
      // the import failed.
      default:
       throw;
     }
    }
    else
    {
     throw;
    }
   }
   return Response;
  }
 }
}
