/*
 * Tests the Odoo datasource through the Scheduler helpers against StubData. It covers preview
 * rows, a delta run after a partner's mobile changes, and refusal of a plain http URL or a wrong
 * password.
 */
using BravaLor.Datasource2;
using RUCS2017DatasourceOdoo;
using System;
using System.Linq;
using Xunit;

namespace Backend.Tests
{
    public class OdooTests
    {
        private static object Settings(string aUrl = "demo.odoo.com", string aPassword = "odoo-demo")
        {
            return new { url = aUrl, database = "demo", user = "admin", password = aPassword };
        }

        [Fact]
        public void PreviewSkipsPartnersWithoutANumber()
        {
            TDatasourceGetDataResult _Result = Scheduler.Preview(new TDatasourceOdoo(), Settings("https://demo.odoo.com/"));

            // Rows hold id, display name, phone, mobile and a web link holding the id. Partners
            // without a number give no row, leaving ids 7, 14, 15 and 26.
            Assert.Equal(new[] { "7", "14", "15", "26" }, _Result.DatasourceRows.Select(r => r[0]));
            Assert.Equal(new[] { "14", "Azure Interior, Brandon Freeman", "(355)-687-3262", "+1 555-555-0114", "https://demo.odoo.com/web#id=14&model=res.partner" }, _Result.DatasourceRows[1]);
            Assert.Equal(new[] { "", "+1 555-555-0115" }, _Result.DatasourceRows[2].Skip(2).Take(2));
            Assert.Equal("+31 20 555 2626", _Result.DatasourceRows[3][2]);
            // A bare host is accepted as well, and a limit of 2 returns two rows.
            Assert.Equal(2, Scheduler.Preview(new TDatasourceOdoo(), Settings(), 2).DatasourceRows.Count);
        }

        [Fact]
        public void DeltaImportHandsOnOnlyTheChange()
        {
            Scheduler[] _Runs = Scheduler.FullThenDelta(() => new TDatasourceOdoo(), Settings(), "odoo", d =>
            {
                d["databases"]["demo"]["partners"][1]["mobile"] = "+1 555-555-0107";
            });

            Assert.Equal(5, _Runs[0].Completed);
            // Both numbers of the partner carry the changed mobile in their info.
            Assert.Equal(new[] { "+15555550107", "+15555555556" }, _Runs[1].Numbers.OrderBy(n => n));
            // The full run's record for +15555555556 is deleted, as that number is handed on again
            // with new info.
            Assert.Equal(new[] { _Runs[0].Record("+15555555556").RusId.ToString() }, _Runs[1].Deleted);
        }

        [Fact]
        public void APlainHttpUrlOrAWrongPasswordIsRefused()
        {
            Assert.Equal("Url must be https", Assert.ThrowsAny<Exception>(() => Scheduler.Preview(new TDatasourceOdoo(), Settings("http://demo.odoo.com"))).Message);
            Assert.Equal("Failed to sign in",
                Assert.ThrowsAny<Exception>(() => Scheduler.Preview(new TDatasourceOdoo(), Settings(aPassword: "wrong"))).Message);
        }
    }
}
