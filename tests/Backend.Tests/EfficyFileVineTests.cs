/*
 * Tests the Efficy and FileVine datasources through the Scheduler helpers against StubData. It
 * covers preview row layout and pop-up links, imports in portions, delta runs after a change to
 * the stub data, and failed sign-ins. A wrong Efficy password is thrown from Preview, while a
 * failed FileVine sign-in during Export is reported on the run's Failed and Log instead.
 */
using BravaLor.Datasource2;
using Newtonsoft.Json.Linq;
using RUCS2017DatasourceEfficy;
using RUCS2017DatasourceFileVine;
using System;
using System.Linq;
using Xunit;

namespace Backend.Tests
{
    public class EfficyTests
    {
        private static readonly object cSettings = new { Url = "demo.efficy.com", UserName = "admin", PassWord = "efficy-demo" };

        [Fact]
        public void PreviewLeavesACompanyNumberToTheCompany()
        {
            TDatasourceGetDataResult _Result = Scheduler.Preview(new TDatasourceEfficy(), cSettings);

            // TotalRecords counts 7 while the preview holds only the four rows with ids 1, 3, 11
            // and 13.
            Assert.Equal(7, _Result.TotalRecords);
            Assert.Equal(new[] { "1", "3", "11", "13" }, _Result.DatasourceRows.Select(r => r[0]));
            // Efficy rows hold id, name, two number columns, one more column, a view link built
            // from the Url, record kind and id, and the kind itself.
            Assert.Equal(new[] { "11", "Jan van Damme", "", "+32 475 55 11 11", "", "https://demo.efficy.com/crm/view/Cont/11", "CONT" }, _Result.DatasourceRows[2]);
            Assert.Equal(new[] { "1", "Efficy Demo NV", "+32 2 555 01 01", "+32 2 555 01 02", "", "https://demo.efficy.com/crm/view/Comp/1", "COMP" }, _Result.DatasourceRows[0]);

            // A comma in a name stays in the name.
            using (StubData.Change("efficy", d => d["tables"]["COMPANIES"][0]["NAME"] = "Efficy Demo, NV"))
            {
                // The comma does not split the name, so the columns after it keep their places.
                Assert.Equal(new[] { "1", "Efficy Demo, NV", "+32 2 555 01 01", "+32 2 555 01 02" }, Scheduler.Preview(new TDatasourceEfficy(), cSettings).DatasourceRows[0].Take(4));
            }
        }

        [Fact]
        public void AnImportInSmallPortionsReadsEveryRowOnce()
        {
            // Without an integration the portion size holds, so the rows are read over several calls.
            Scheduler _Run = Scheduler.Export(new TDatasourceEfficy(), cSettings, "", true, aPortionSize: 2);

            // Ordinal sorting makes the check independent of the order in which the portions
            // arrive. Numbers come out as + and digits only, five in all.
            Assert.Equal(new[] { "+3225550101", "+3225550102", "+32475551111", "+32476551313", "+3525550303" }, _Run.Numbers.OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void ADllUrlGivesDialogLinks()
        {
            TDatasourceGetDataResult _Result = Scheduler.Preview(new TDatasourceEfficy(), new { Url = "https://demo.efficy.com/efficy.dll/", UserName = "admin", PassWord = "efficy-demo" });
            // A Url ending in efficy.dll/ switches to the dialog link form, where View('Cont',13)
            // names the record kind and id.
            Assert.Equal("https://demo.efficy.com/efficy.dll/dialog?page=remote/DialogOperation&action=View('Cont',13)&close=T", _Result.DatasourceRows[3][5]);
        }

        [Fact]
        public void DeltaImportHandsOnOnlyTheChange()
        {
            // The change gives the fourth contact a new PHONE1 and removes the third company.
            Scheduler[] _Runs = Scheduler.FullThenDelta(() => new TDatasourceEfficy(), cSettings, "efficy", d =>
            {
                d["tables"]["CONTACTS"][3]["PHONE1"] = "+32 2 555 14 14";
                ((JArray)d["tables"]["COMPANIES"])[2].Remove();
            });

            Assert.Equal(5, _Runs[0].Completed);
            Assert.Equal(new[] { "+3225551414" }, _Runs[1].Numbers);
            // The removed company's number is the only deletion, by the RusId it got in the full
            // run.
            Assert.Equal(new[] { _Runs[0].Record("+3525550303").RusId.ToString() }, _Runs[1].Deleted);
        }

        [Fact]
        public void AWrongPasswordIsReported()
        {
            Exception _Error = Assert.ThrowsAny<Exception>(() => Scheduler.Preview(new TDatasourceEfficy(), new { Url = "demo.efficy.com", UserName = "admin", PassWord = "wrong" }));
            Assert.Equal("Logon failed: unknown database \"demo\" or wrong user or password", _Error.Message);
        }
    }

    public class FileVineTests
    {
        /// <summary>
        /// Domain defaults to United States and CompanyName to null; of the domains tested, only
        /// Custom fails without a CompanyName.
        /// </summary>
        private static object Settings(string aDomain = "United States", string aSecret = "fv-demo-secret", string aCompanyName = null)
        {
            return new { Domain = aDomain, CompanyName = aCompanyName, ApiKey = "fv-demo-key", ApiSecret = aSecret };
        }

        [Fact]
        public void PreviewGivesARowPerPhoneOfAContact()
        {
            TDatasourceGetDataResult _Result = Scheduler.Preview(new TDatasourceFileVine(), Settings(), 5);

            // The limit of 5 counts rows, not contacts: contact 501 gives the first two rows, one
            // per phone.
            Assert.Equal(5, _Result.DatasourceRows.Count);
            Assert.Equal(new[] { "+1 212 555 0501", "Rosa Diaz", "Diaz Law", "rosa@law.example", "1 Main St, New York", "New York", "",
                "https://app.filevine.com/#/addressbook/6355/contact/501", "501", "Contact" }, _Result.DatasourceRows[0]);
            Assert.Equal(new[] { "+1 917 555 0501", "+1 415 555 1000" }, _Result.DatasourceRows.Skip(1).Take(2).Select(r => r[0]));
        }

        [Fact]
        public void TheDomainsPickTheirHosts()
        {
            // Canada and Custom give their own link hosts, the Custom host being built from
            // CompanyName. Custom without a CompanyName fails with a message naming that setting.
            Assert.Equal("https://app.filevine.ca/#/addressbook/6355/contact/501", Scheduler.Preview(new TDatasourceFileVine(), Settings("Canada"), 1).DatasourceRows[0][7]);
            Assert.Equal("https://lawfirm.filevineapp.com/#/addressbook/6355/contact/501", Scheduler.Preview(new TDatasourceFileVine(), Settings("Custom", aCompanyName: "lawfirm"), 1).DatasourceRows[0][7]);
            Assert.Contains("CompanyName", Assert.ThrowsAny<Exception>(() => Scheduler.Preview(new TDatasourceFileVine(), Settings("Custom"))).Message);
        }

        [Fact]
        public void DeltaImportReadsBothPagesAndHandsOnOnlyTheChange()
        {
            Scheduler[] _Runs = Scheduler.FullThenDelta(() => new TDatasourceFileVine(), Settings(), "filevine", d =>
            {
                d["contacts"][0]["phones"][1]["number"] = "+1 917 555 0599";
            });

            Assert.Equal(1002, _Runs[0].Completed);
            Assert.Contains("+14155551999", _Runs[0].Numbers);
            // Changing the first contact's second phone hands on only the new number and deletes
            // the record of +1 917 555 0501.
            Assert.Equal(new[] { "+19175550599" }, _Runs[1].Numbers);
            Assert.Equal(new[] { _Runs[0].Record("+19175550501").RusId.ToString() }, _Runs[1].Deleted);
        }

        [Fact]
        public void AWrongSecretFailsTheSignIn()
        {
            Scheduler _Run = Scheduler.Export(new TDatasourceFileVine(), Settings(aSecret: "wrong"), Scheduler.NewGuid(), true);
            // A failed sign-in ends the export with Failed set instead of throwing, and the HTTP
            // 401 from the session POST is written to the log.
            Assert.Equal("Unable to retrieve tokens", _Run.Failed);
            Assert.Contains(_Run.Log, l => l.Contains("POST https://api.filevine.io/session failed: The remote server returned an error: (401) Unauthorized."));
        }
    }
}
