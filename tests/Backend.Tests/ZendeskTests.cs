/*
 * Tests the Zendesk plug-in. It covers preview rows for users with a phone, and a full then delta
 * import that resolves each user's organisation and survives a failing page. It also covers
 * password sign-in with the Url given in several forms.
 */
using BravaLor.Datasource2;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using Xunit;
using ZentaRen;

namespace Backend.Tests
{
    public class ZendeskTests
    {
        private static readonly object cSettings = new { Url = "https://support.zendesk.com", UserName = "agent@support.example", ApiKey = "zd-demo-api-key" };

        [Fact]
        public void PreviewListsUsersWithAPhone()
        {
            TDatasourceGetDataResult _Result = Scheduler.Preview(new TDatasourceZendesk(), cSettings, 200);

            Assert.Equal(112, _Result.DatasourceRows.Count);
            // Row layout: user id, phone, name, an empty column, email, the user's tickets link,
            // then "Phone" and "User".
            Assert.Equal(new[] { "9001", "+1 505 555 9001", "Wile E. Coyote", "", "wile@acme.example",
                "https://support.zendesk.com/agent/users/9001/assigned_tickets", "Phone", "User" }, _Result.DatasourceRows[0]);
            // The second row is user 9003, so 9002 is not listed in the preview.
            Assert.Equal("9003", _Result.DatasourceRows[1][0]);
        }

        [Fact]
        public void DeltaImportCarriesTheOrganisationsAndHandsOnOnlyTheChange()
        {
            Scheduler[] _Runs;
            // The second users page fails once with 500 and is asked again.
            using (StubData.Change("zendesk", d => d["fail_once"] = new JArray("/api/v2/users?page=2")))
            {
                // Both runs happen inside this block; the full run's 112 completed records show
                // that the failed page was asked for again.
                _Runs = Scheduler.FullThenDelta(() => new TDatasourceZendesk(), cSettings, "zendesk", d =>
                {
                    d["users"][1]["phone"] = "+1 505 555 9002";
                });
            }

            Assert.Equal(112, _Runs[0].Completed);
            Assert.Contains("\"Organization\":\"Acme Corp\"", _Runs[0].Record("+15055559001").Info);
            Assert.Contains("\"Organization\":\"Globex\"", _Runs[0].Record("+12125550209").Info);
            // A user without an organisation gets an empty Organization value, not a missing one.
            Assert.Contains("\"Organization\":\"\"", _Runs[0].Record("+31205559003").Info);
            Assert.Equal(new[] { "+15055559002" }, _Runs[1].Numbers);
            Assert.Empty(_Runs[1].Deleted);
        }

        [Fact]
        public void APasswordSignsInWhateverFormTheUrlHas()
        {
            // No scheme with a path, http with a capitalised host, and https with the API path all
            // reach the same account.
            foreach (string _Url in new[] { "support.zendesk.com/agent", "http://Support.zendesk.com", "https://support.zendesk.com/api/v2" })
            {
                object _Settings = new { Url = _Url, UserName = "agent@support.example", Password = "zendesk-demo" };
                Assert.Equal("9001", Scheduler.Preview(new TDatasourceZendesk(), _Settings, 1).DatasourceRows[0][0]);
            }
            object _Wrong = new { Url = "support.zendesk.com", UserName = "agent@support.example", Password = "wrong" };
            // A wrong password makes the preview throw the 401 web error.
            Assert.Equal("The remote server returned an error: (401) Unauthorized.", Assert.ThrowsAny<Exception>(() => Scheduler.Preview(new TDatasourceZendesk(), _Wrong)).Message);
        }
    }
}
