/*
 * Tests the Business Central datasource through the Scheduler helpers and StubData. It checks the
 * preview's row layout across companies, how access and refresh tokens are used, renewed and
 * stored per integration guid, and that a delta run hands on only a changed number. Rows hold
 * number, display name, organization, email, address, city, country, pop-up link, identifier and
 * type, in that order.
 */
using BravaLor.Datasource2;
using Newtonsoft.Json.Linq;
using RUCS2017DatasourceBusinessCentral;
using System;
using System.Linq;
using Xunit;

namespace Backend.Tests
{
    public class BusinessCentralTests
    {
        private static readonly byte[] cEntropy = new byte[8];

        [Fact]
        public void PreviewPagesThroughEveryCompany()
        {
            TDatasourceGetDataResult _Result = Scheduler.Preview(new TDatasourceBusinessCentral(), new { RefreshToken = "bc-refresh-token-1" }, 200);

            // With a limit of 200 all 108 rows come back: 105 whose organization column names one
            // company, then three rows of a second company, the first of them its company row.
            Assert.Equal(108, _Result.DatasourceRows.Count);
            Assert.Equal(105, _Result.DatasourceRows.Count(r => r[2] == "CRONUS NL"));
            Assert.Equal(new[] { "+32 3 555 02 01", "Brouwerij Vos", "Brouwerij Vos", "info@vos.example", "Markt 1 bus 2", "Antwerpen", "BE",
                "https://businesscentral.dynamics.com/?company=CRONUS%20BE&page=5050&dc=0&id=be000000-0000-4000-8000-000000000001",
                "be000000-0000-4000-8000-000000000001", "Company" }, _Result.DatasourceRows[105]);
            Assert.Equal("+32 475 55 02 01", _Result.DatasourceRows[106][0]);
            Assert.Equal(new[] { "+32 475 55 02 02", "Els Maes" }, _Result.DatasourceRows[107].Take(2));

            // A given access token is used as is: the refresh token is not even tried.
            Assert.Equal(100, Scheduler.Preview(new TDatasourceBusinessCentral(), new { AccessToken = "bc-access-token-1", RefreshToken = "unknown" }).DatasourceRows.Count);

            // An access token that the service refuses is renewed from the refresh token.
            object _Expired = new { AccessToken = "bc-at-expired-yesterday", RefreshToken = "bc-refresh-token-1" };
            // Without a limit argument the preview stops at 100 rows, although the export below
            // completes all 108.
            Assert.Equal(100, Scheduler.Preview(new TDatasourceBusinessCentral(), _Expired).DatasourceRows.Count);
            Assert.Equal(108, Scheduler.Export(new TDatasourceBusinessCentral(), _Expired, Scheduler.NewGuid(), true).Completed);
        }

        [Fact]
        public void DeltaImportHandsOnOnlyTheChange()
        {
            // The change gives the first contact of the second company a new mobile, replacing +32
            // 475 55 02 01.
            Scheduler[] _Runs = Scheduler.FullThenDelta(() => new TDatasourceBusinessCentral(), new { RefreshToken = "bc-refresh-token-1" }, "businesscentral", d =>
            {
                JArray _Contacts = (JArray)d["companies"][1]["contacts"];
                _Contacts[0]["mobilePhoneNumber"] = "+32 475 55 02 09";
            });

            Assert.Equal(108, _Runs[0].Added.Count);
            // Info is the row without its number, as JSON keyed by column name. The record is
            // looked up by the number with its spaces dropped, so "+32 3 555 02 01" becomes
            // "+3235550201".
            Assert.Equal("{\"DisplayName\":\"Brouwerij Vos\",\"Organization\":\"Brouwerij Vos\",\"Email\":\"info@vos.example\",\"Address\":\"Markt 1 bus 2\",\"City\":\"Antwerpen\",\"Country\":\"BE\",\"PopUpUri\":\"https://businesscentral.dynamics.com/?company=CRONUS%20BE&page=5050&dc=0&id=be000000-0000-4000-8000-000000000001\",\"Identifier\":\"be000000-0000-4000-8000-000000000001\",\"Type\":\"Company\"}",
                _Runs[0].Record("+3235550201").Info);
            Assert.Equal(new[] { "+32475550209" }, _Runs[1].Numbers);
            // The old mobile comes back as deleted, by the RusId its record got in the full run.
            Assert.Equal(new[] { _Runs[0].Record("+32475550201").RusId.ToString() }, _Runs[1].Deleted);
        }

        [Fact]
        public void TheRenewedRefreshTokenIsKeptForTheNextRun()
        {
            string _Guid = Scheduler.NewGuid();
            object _Settings = new { RefreshToken = "bc-refresh-token-2" };
            Assert.Equal(108, Scheduler.Export(new TDatasourceBusinessCentral(), _Settings, _Guid, true).Completed);
            string _Stored = StoredToken.Read("BusinessCentral", _Guid, cEntropy);
            // The stored token is the one the service renewed, not the one from the settings. The
            // settings' token is kept separately under the guid plus " InitialRefreshToken".
            Assert.StartsWith("bc-rt-", _Stored);
            Assert.Equal("bc-refresh-token-2", StoredToken.Read("BusinessCentral", _Guid + " InitialRefreshToken", cEntropy));

            // The settings' token is no longer accepted, so only the stored one can sign in.
            using (StubData.Change("businesscentral", d => ((JArray)d["refresh_tokens"]).Remove(d["refresh_tokens"].First(t => (string)t == "bc-refresh-token-2"))))
            {
                Assert.Equal(0, Scheduler.Export(new TDatasourceBusinessCentral(), _Settings, _Guid, false).Completed);
            }
            // The stored token changed again, so the second run signed in with the stored token
            // and stored the one it got back.
            Assert.NotEqual(_Stored, StoredToken.Read("BusinessCentral", _Guid, cEntropy));
        }

        [Fact]
        public void AnUnknownRefreshTokenIsRefused()
        {
            Exception _Error = Assert.ThrowsAny<Exception>(() => Scheduler.Preview(new TDatasourceBusinessCentral(), new { RefreshToken = "unknown" }));
            // The sign-in error carries both the HTTP status and the service's own text.
            Assert.StartsWith("Failed to refresh token. HTTP Error BadRequest", _Error.Message);
            Assert.Contains("The refresh token is unknown", _Error.Message);
        }
    }
}
