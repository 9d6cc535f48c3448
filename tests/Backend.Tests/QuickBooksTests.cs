/*
 * Tests the QuickBooks plug-in the way the scheduler drives it. Previews go through
 * Scheduler.Preview, and full and delta imports through Scheduler.Export and FullThenDelta. The
 * refresh tokens the plug-in keeps in the registry are read back with StoredToken. TOAuthClient is
 * tested on its own, through the authorization-code exchange and the refreshes after it. The
 * service data is edited only inside StubData.Change blocks, and disposing the block puts the file
 * back, so every assertion that depends on an edit must sit inside its using block.
 */
using BravaLor.Datasource2;
using Newtonsoft.Json.Linq;
using RUCS2017DatasourceQuickbooks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using Xunit;

namespace Backend.Tests
{
    public class QuickBooksTests
    {
        /// <summary>
        /// Passed as CompanyId and also used as the key under "companies" in the service data, so
        /// the two must stay the same value.
        /// </summary>
        private const string cCompany = "9130350000000001";
        /// <summary>
        /// Handed to ProtectedData.Unprotect, which only succeeds with the same entropy that was
        /// given when the token was protected.
        /// </summary>
        private static readonly byte[] cEntropy = new byte[8];

        [Fact]
        public void PreviewReadsCustomersThenEmployeesWithARowPerDistinctPhone()
        {
            // Each row starts with the phone, then the name; asking for 200 rows leaves room above
            // the 106 rows expected.
            TDatasourceGetDataResult _Result = Scheduler.Preview(new TDatasourceQuickbooks(), new { RefreshToken = "qb-refresh-token-1", CompanyId = cCompany }, 200);

            Assert.Equal(106, _Result.DatasourceRows.Count);
            Assert.Equal(new[] { "(650) 555-3311", "(650) 555-3312" }, _Result.DatasourceRows.Take(2).Select(r => r[0]));
            // The last row is an employee: phone, name, two empty columns, street, city, state and
            // an employee detail link.
            Assert.Equal(new[] { "(540) 555-9645", "Emily Platt", "", "", "45 N. Elm Street", "Middlefield", "CA", "https://app.qbo.intuit.com/app/employeedetail?nameId=55" }, _Result.DatasourceRows.Last());
            // Preview rows keep the number as the data writes it; only the import turns numbers
            // into the "+1…" digits form seen in the delta test.
            Assert.Equal("+1 650 555 0202", _Result.DatasourceRows[104][0]);

            // An unknown refresh token is refused when it stands alone (see
            // AMissingCompanyOrAnUnknownRefreshTokenIsRefused), but it does not stop this preview
            // when an AccessToken is supplied.
            object _Sandbox = new { AccessToken = "qb-access-token-1", RefreshToken = "unknown", CompanyId = cCompany, SandBox = true };
            Assert.Equal("Amy Lauterbach", Scheduler.Preview(new TDatasourceQuickbooks(), _Sandbox, 1).DatasourceRows[0][1]);
        }

        [Fact]
        public void DeltaImportHandsOnOnlyTheChange()
        {
            Scheduler[] _Runs = Scheduler.FullThenDelta(() => new TDatasourceQuickbooks(), new { RefreshToken = "qb-refresh-token-1", CompanyId = cCompany }, "quickbooks", d =>
            {
                // Replaces the whole PrimaryPhone object of the second employee, so exactly one
                // record differs between the two runs.
                d["companies"][cCompany]["Employee"][1]["PrimaryPhone"] = JObject.FromObject(new { FreeFormNumber = "(540) 555-9656" });
            });

            Assert.Equal(106, _Runs[0].Completed);
            // The new number arrives normalised: "(540) 555-9656" becomes "+15405559656".
            Assert.Equal(new[] { "+15405559656" }, _Runs[1].Numbers);
            Assert.Empty(_Runs[1].Deleted);
        }

        [Fact]
        public void TheRefreshTokenChainIsKeptUntilTheSettingsChangeIt()
        {
            // A fresh integration guid, so no registry value or hash file exists for it yet.
            string _Guid = Scheduler.NewGuid();
            Assert.Equal(106, Scheduler.Export(new TDatasourceQuickbooks(), new { RefreshToken = "qb-refresh-token-2", CompanyId = cCompany }, _Guid, true).Completed);
            // The value named by the guid holds the token the service handed back, not the one
            // from the settings.
            string _Stored = StoredToken.Read("QuickBooks", _Guid, cEntropy);
            Assert.StartsWith("qb-rt-", _Stored);
            Assert.Equal("qb-refresh-token-2", StoredToken.Read("QuickBooks", _Guid + " InitialRefreshToken", cEntropy));

            // Removes refresh-token-2 from the tokens the service accepts, until the block ends.
            using (StubData.Change("quickbooks", d => ((JArray)d["refresh_tokens"]).Remove(d["refresh_tokens"].First(t => (string)t == "qb-refresh-token-2"))))
            {
                // The settings' token is now refused, so this run can only succeed on the stored
                // token; it does, and that token is rotated again. Completed is 0 because the
                // delta finds no change.
                Assert.Equal(0, Scheduler.Export(new TDatasourceQuickbooks(), new { RefreshToken = "qb-refresh-token-2", CompanyId = cCompany }, _Guid, false).Completed);
                Assert.NotEqual(_Stored, StoredToken.Read("QuickBooks", _Guid, cEntropy));

                // A different token in the settings replaces the chain start recorded under
                // "InitialRefreshToken".
                Assert.Equal(0, Scheduler.Export(new TDatasourceQuickbooks(), new { RefreshToken = "qb-refresh-token-1", CompanyId = cCompany }, _Guid, false).Completed);
                Assert.Equal("qb-refresh-token-1", StoredToken.Read("QuickBooks", _Guid + " InitialRefreshToken", cEntropy));
            }

            // Without a stored refresh token the settings' token starts a new chain and is recorded as its start.
            Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BravaLor\Datasources\QuickBooks", true).DeleteValue(_Guid);
            // The using block has ended, so refresh-token-2 is accepted again and can begin the
            // new chain.
            Assert.Equal(0, Scheduler.Export(new TDatasourceQuickbooks(), new { RefreshToken = "qb-refresh-token-2", CompanyId = cCompany }, _Guid, false).Completed);
            Assert.Equal("qb-refresh-token-2", StoredToken.Read("QuickBooks", _Guid + " InitialRefreshToken", cEntropy));
        }

        [Fact]
        public void AMissingCompanyOrAnUnknownRefreshTokenIsRefused()
        {
            Assert.Equal("Missing setting CompanyId", Assert.ThrowsAny<Exception>(() => Scheduler.Preview(new TDatasourceQuickbooks(), new { RefreshToken = "qb-refresh-token-1" })).Message);
            // An unknown refresh token does not throw from Export; the failure arrives through
            // OnFailed, carrying the web error's message.
            Scheduler _Run = Scheduler.Export(new TDatasourceQuickbooks(), new { RefreshToken = "unknown", CompanyId = cCompany }, Scheduler.NewGuid(), true);
            Assert.Equal("The remote server returned an error: (400) Bad Request.", _Run.Failed);
        }

        [Fact]
        public void TheOAuthClientTradesACodeForTokensAndRefreshesThemOnceExpired()
        {
            TOAuthClient _Client = new TOAuthClient()
            {
                ClientConfigRecord = new TOAuthClientConfigRecord() { ClientId = "YOUR_CLIENT_ID", ClientSecret = "YOUR_CLIENT_SECRET", Scope = "com.intuit.quickbooks.accounting" },
                ServiceConfigRecord = new TOAuthServiceConfigRecord()
                {
                    RedirectUri = "https://auth.datasource.example/webapi/oauth2",
                    TokenUri = "https://oauth.platform.intuit.com/oauth2/v1/tokens/bearer",
                    AuthorizationUri = "https://appcenter.intuit.com/connect/oauth2",
                    ExtraAuthorizationParams = new Dictionary<string, string>() { { "state", "integration-7" } }
                }
            };
            // The ExtraAuthorizationParams entry is carried into the authorization URL's query.
            Uri _AuthorizationUrl = new Uri(_Client.GetAuthorizationUrl());
            Assert.Equal("integration-7", HttpUtility.ParseQueryString(_AuthorizationUrl.Query)["state"]);

            HttpWebRequest _Request = (HttpWebRequest)WebRequest.Create(_AuthorizationUrl);
            // Redirects are not followed, so the Location header can be read; it points at
            // RedirectUri with the code in its query.
            _Request.AllowAutoRedirect = false;
            string _Code;
            using (HttpWebResponse _Response = (HttpWebResponse)_Request.GetResponse())
            {
                Uri _Redirect = new Uri(_Response.Headers["Location"]);
                Assert.StartsWith("https://auth.datasource.example/webapi/oauth2?", _Redirect.AbsoluteUri);
                _Code = HttpUtility.ParseQueryString(_Redirect.Query)["code"];
            }

            // expires_in 0 makes each issued access token expire at once, so GetAccessToken has to
            // refresh.
            using (StubData.Change("quickbooks", d => d["expires_in"] = 0))
            {
                Assert.StartsWith("qb-rt-", _Client.GetRefreshToken(_Code));
                // Using the same code a second time yields null rather than an exception.
                Assert.Null(_Client.GetRefreshToken(_Code));
                string _Expired = _Client.AuthorizationResult.access_token;
                // The expired token is replaced by a refreshed one.
                Assert.NotEqual(_Expired, _Client.GetAccessToken());
            }
            // A service that keeps its refresh token answers a refresh without one; the old one goes on working.
            using (StubData.Change("quickbooks", d => { d["expires_in"] = 0; d["rotate_refresh_tokens"] = false; }))
            {
                Assert.NotEqual("", _Client.GetAccessToken());
                Assert.NotEqual("", _Client.GetAccessToken());
            }
            // With the data restored, the new token stays valid, so the second call returns it
            // unchanged instead of refreshing.
            string _Valid = _Client.GetAccessToken();
            Assert.Equal(_Valid, _Client.GetAccessToken());
        }
    }
}
