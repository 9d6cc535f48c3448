/*
 * Tests the Exact Online datasource through the Scheduler helpers against StubData. It covers
 * GetInfo's server and division lists, preview rows per division, reuse and renewal of access and
 * refresh tokens, delta runs, tokens stored per integration guid, and refusal of an unknown server
 * URL. The default settings hold an empty access token whose expiry is long past, over divisions 1
 * and 2.
 */
using BravaLor.Datasource2;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RUCS2017DatasourceExactOnline2022;
using System;
using System.Linq;
using Xunit;

namespace Backend.Tests
{
    public class ExactOnlineTests
    {
        private static object Settings(string aRefreshToken = "exact-refresh-token-1", string aServerUrl = "https://start.exactonline.nl")
        {
            return new { ServerUrl = aServerUrl, AccessToken = "", AccessTokenExpires = "2000-01-01 00:00:00", RefreshToken = aRefreshToken, Divisions = "1,2" };
        }

        private static object Info(string aInfo)
        {
            // GetInfo takes the request as JSON, with the settings nested inside it as a JSON
            // string, and returns the list that Info names.
            return new TDatasourceExactOnline().GetInfo(JsonConvert.SerializeObject(new TDatasourceInfoRequest() { JsonDatasourceSettings = Scheduler.Json(Settings()), Info = aInfo }));
        }

        [Fact]
        public void InfoListsTheServersAndTheDivisionsByName()
        {
            Assert.Equal(7, ((System.Collections.IEnumerable)Info("Servers")).Cast<object>().Count());
            // Divisions are listed by name, not by number, so division 2 comes before division 1
            // here.
            Assert.Equal(new[] { "Amsterdam Handel BV:2", "Zuid Holding BV:1" }, ((System.Collections.Generic.List<DivisionItem>)Info("Divisions")).Select(d => d.Name + ":" + d.Division));
        }

        [Fact]
        public void PreviewReadsAccountsThenContactsOfEachDivision()
        {
            TDatasourceGetDataResult _Result = Scheduler.Preview(new TDatasourceExactOnline(), Settings());

            // For division 1 the two accounts come first, then its three contacts, then division
            // 2's rows; column 2 holds the organization.
            Assert.Equal(new[] { "Bakkerij Zuid", "Garage Oost", "Bakkerij Zuid", "Bakkerij Zuid", "Garage Oost", "Handel Noord", "Handel Noord" }, _Result.DatasourceRows.Select(r => r[2]));
            Assert.Equal(new[] { "+31 10 555 1103", "", "Garage Oost", "", "Oostkade 3 Unit B", "Rotterdam", "NL",
                "https://start.exactonline.nl/docs/CrmAccountCard.aspx?Id=a0000000-0000-4000-8000-000000000013&_Division_=1" }, _Result.DatasourceRows[1]);
            Assert.Equal(new[] { "Hoofdweg 1a", "Postbus 12" }, _Result.DatasourceRows.Skip(3).Take(2).Select(r => r[4]));
            // Each link ends with its own row's division, here 2 for the last row.
            Assert.EndsWith("&_Division_=2", _Result.DatasourceRows[6][7]);

            // Tokens renewed for the first page serve the later ones; the spent settings' refresh token is not sent again.
            TDatasourceExactOnline _Query = new TDatasourceExactOnline();
            IDisposable _Spent = null;
            // On the first progress event, the settings' refresh token is removed from the stub's
            // accepted list. The ?? keeps it to one change, and the finally block restores the
            // list even if the preview throws.
            _Query.OnProgressInfo += (s, e) => _Spent = _Spent ?? StubData.Change("exactonline", d => ((JArray)d["refresh_tokens"]).Remove(d["refresh_tokens"].First(t => (string)t == "exact-refresh-token-2")));
            try
            {
                Assert.Equal(7, Scheduler.Preview(_Query, Settings("exact-refresh-token-2")).DatasourceRows.Count);
            }
            finally
            {
                _Spent?.Dispose();
            }

            // An access token that stays valid for more than 10 s is used as is.
            object _Valid = new { ServerUrl = "https://start.exactonline.nl", AccessToken = "exact-access-token-1", AccessTokenExpires = DateTime.Now.AddHours(1).ToString("yyyy-MM-dd HH:mm:ss"), RefreshToken = "unknown", Divisions = "2" };
            // Only division 2 is set, so there are 2 rows. A refresh token of "unknown" would fail
            // any renewal, so the given access token served.
            Assert.Equal(2, Scheduler.Preview(new TDatasourceExactOnline(), _Valid).DatasourceRows.Count);

            // One that the service refuses before its expiry is renewed from the refresh token.
            object _Refused = new { ServerUrl = "https://start.exactonline.nl", AccessToken = "exact-at-revoked", AccessTokenExpires = "2099-01-01 00:00:00", RefreshToken = "exact-refresh-token-1", Divisions = "2" };
            Assert.Equal(2, Scheduler.Preview(new TDatasourceExactOnline(), _Refused).DatasourceRows.Count);
            // The export renews the refused token the same way as the preview and completes both
            // rows.
            Assert.Equal(2, Scheduler.Export(new TDatasourceExactOnline(), _Refused, Scheduler.NewGuid(), true).Completed);
        }

        [Fact]
        public void DeltaImportHandsOnOnlyTheChange()
        {
            Scheduler[] _Runs = Scheduler.FullThenDelta(() => new TDatasourceExactOnline(), Settings(), "exactonline", d =>
            {
                // The change gives the first contact of the second division listed a new
                // BusinessPhone, replacing +31 20 555 2201.
                d["divisions"][1]["contacts"][0]["BusinessPhone"] = "+31 20 555 2299";
            });

            Assert.Equal(7, _Runs[0].Completed);
            Assert.Equal(new[] { "+31205552299" }, _Runs[1].Numbers);
            Assert.Equal(new[] { _Runs[0].Record("+31205552201").RusId.ToString() }, _Runs[1].Deleted);
        }

        [Fact]
        public void AnotherInstanceReusesTheStoredTokens()
        {
            string _Guid = Scheduler.NewGuid();
            Assert.Equal(7, Scheduler.Export(new TDatasourceExactOnline(), Settings("exact-refresh-token-2"), _Guid, true).Completed);

            // The settings' tokens can no longer sign in, so only the stored ones can.
            using (StubData.Change("exactonline", d => ((JArray)d["refresh_tokens"]).Remove(d["refresh_tokens"].First(t => (string)t == "exact-refresh-token-2"))))
            {
                // No failure here means the tokens stored under this guid by the first export
                // signed in.
                Scheduler _Second = Scheduler.Export(new TDatasourceExactOnline(), Settings("exact-refresh-token-2"), _Guid, false);
                Assert.Null(_Second.Failed);
                Assert.Equal(0, _Second.Completed);
            }
        }

        [Fact]
        public void AServerOutsideTheTableIsRefused()
        {
            Exception _Error = Assert.ThrowsAny<Exception>(() => Scheduler.Preview(new TDatasourceExactOnline(), Settings(aServerUrl: "https://start.exactonline.example")));
            // A server URL missing from the Servers table is refused, and the message quotes the
            // URL.
            Assert.Equal("Invalid ServerUrl: https://start.exactonline.example", _Error.Message);
        }
    }
}
