/*
 * Tests the SoldeDex plug-in through Scheduler: preview columns and rows, and a full then delta
 * import with purge and deletions. It also covers failures at sign-in or when querying parents,
 * task fields that drop columns, and an idle cancel. Import runs normalise numbers with the
 * CountryCode 31 and AreaCode 20 that Scheduler.Export always sends.
 */
using BravaLor.Datasource2;
using Newtonsoft.Json.Linq;
using RUCS2017DatasourceSoldeDex;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// SoldeDex through TDatasourceBase, the way the scheduler drives it.
    /// </summary>
    public class SoldeDexTests
    {
        private static readonly object cSettings = new { UserName = "office@school.example", Password = "Welcome-2024" };

        [Fact]
        public void PreviewListsTheParentsWithAPhone()
        {
            TDatasourceGetDataResult _Result = Scheduler.Preview(new TDatasourceSoldeDex(), cSettings);

            Assert.Equal(new[] { "Phone", "Name", "PopUpUri" }, _Result.DatasourceFields.Select(f => f.Identifier));
            Assert.Equal(TDatasourceFieldTypeEnum.PhoneNumber, _Result.DatasourceFields[0].FieldType);
            // Only parents with a phone are listed, three in all.
            Assert.Equal(new[] { "Anna de Vries", "Bram Jansen", "Daan Peeters" }, _Result.DatasourceRows.Select(r => r[1]));
            Assert.Equal(new[] { "+32 3 555 01 04", "Daan Peeters", "https://n4a.quebble.com/parents/104" }, _Result.DatasourceRows[2]);
            Assert.Equal(-1, _Result.TotalRecords);
            // The settings come back parsed as a JObject.
            Assert.Equal("office@school.example", (string)((JObject)_Result.DatasourceSettings)["UserName"]);
            Assert.Equal(2, Scheduler.Preview(new TDatasourceSoldeDex(), cSettings, 2).DatasourceRows.Count);
        }

        [Fact]
        public void DeltaImportHandsOnOnlyTheChange()
        {
            Scheduler[] _Runs = Scheduler.FullThenDelta(() => new TDatasourceSoldeDex(), cSettings, "soldedex", d =>
            {
                JArray _Parents = (JArray)d["accounts"][0]["parents"];
                _Parents[0].Remove();
                // The new parent has a local number, which the delta must normalise with the area
                // code.
                _Parents.Add(JObject.FromObject(new { phone = "020 555 0199", full_name = "Eva Nieuw", link = "https://n4a.quebble.com/parents/199" }));
            });

            // Only the full run raises OnPurge; the delta adds to what is already there.
            Assert.True(_Runs[0].Purged);
            // "+32 3 555 01 04" keeps its own country code and loses the spaces, giving
            // "+3235550104".
            Assert.Equal(new[] { "+31205550101", "+31612345678", "+3235550104" }, _Runs[0].Numbers.OrderBy(n => n));
            // Info holds the non-phone columns as JSON; the number itself is the record's key.
            Assert.Equal("{\"Name\":\"Anna de Vries\",\"PopUpUri\":\"https://n4a.quebble.com/parents/101\"}", _Runs[0].Record("+31205550101").Info);
            Assert.Equal(3, _Runs[0].Completed);

            Assert.False(_Runs[1].Purged);
            // "020 555 0199" drops the leading 0 and takes country code 31, giving "+31205550199".
            Assert.Equal(new[] { "+31205550199" }, _Runs[1].Numbers);
            // The removed parent is deleted by the RusId its record got in the full run, not by
            // its number.
            Assert.Equal(new[] { _Runs[0].Record("+31205550101").RusId.ToString() }, _Runs[1].Deleted);
            Assert.Equal(1, _Runs[1].Completed);
        }

        [Fact]
        public void AFailedSignInOrParentsAnswerThrowsOnPreviewAndFailsTheImportWithoutCommit()
        {
            var _Cases = new[]
            {
                (Settings: (object)new { UserName = "office@school.example", Password = "wrong" }, Message: "Failed to sign in. Invalid login or password"),
                (Settings: (object)new { UserName = "closed@school.example", Password = "Welcome-2024" }, Message: "Error querying Parents: This school's subscription has ended"),
            };
            foreach (var _Case in _Cases)
            {
                // Preview throws the error with this message; Export below reports the same
                // message instead of throwing.
                Exception _Error = Assert.ThrowsAny<Exception>(() => Scheduler.Preview(new TDatasourceSoldeDex(), _Case.Settings));
                Assert.Equal(_Case.Message, _Error.Message);

                string _Guid = Scheduler.NewGuid();
                // Export does not throw: the error reaches OnFailed and OnCompleted is never
                // raised. Nothing is added and no hash file is left for the guid, so the next run
                // starts without history.
                Scheduler _Run = Scheduler.Export(new TDatasourceSoldeDex(), _Case.Settings, _Guid, true);
                Assert.Equal(_Case.Message, _Run.Failed);
                Assert.Null(_Run.Completed);
                Assert.Empty(_Run.Added);
                Assert.False(File.Exists(TDeltaManager.IntegrationHashFilePath(_Guid)));
            }
        }

        [Fact]
        public void TheTaskFieldsDecideTheColumnsAndADeltaWithoutHistoryIsFull()
        {
            var _Fields = new[]
            {
                new { Identifier = "Phone", FieldType = "Phone number", Disabled = false },
                new { Identifier = "PopUpUri", FieldType = "Uri", Disabled = true },
            };
            // aFull is false but the guid is new; with no hash file, the run purges as a full
            // import would.
            Scheduler _Run = Scheduler.Export(new TDatasourceSoldeDex(), cSettings, Scheduler.NewGuid(), false, _Fields);
            Assert.True(_Run.Purged);
            // Name is not listed in the fields yet stays; only the disabled PopUpUri is left out
            // of Info.
            Assert.Equal("{\"Name\":\"Bram Jansen\"}", _Run.Record("+31612345678").Info);

            // Same property names and types in the same order, so the new object has the array's
            // anonymous type.
            _Fields[0] = new { Identifier = "Phone", FieldType = "Phone number", Disabled = true };
            _Run = Scheduler.Export(new TDatasourceSoldeDex(), cSettings, Scheduler.NewGuid(), true, _Fields);
            // With the phone field disabled, no record is handed on and Completed is 0.
            Assert.Empty(_Run.Added);
            Assert.Equal(0, _Run.Completed);
        }

        [Fact]
        public void CancelWhenIdleIsReportedAtOnce()
        {
            TDatasourceSoldeDex _Datasource = new TDatasourceSoldeDex();
            bool _Cancelled = false;
            _Datasource.OnCancelled += (s, e) => _Cancelled = true;
            // With nothing running, the cancel is reported at once.
            _Datasource.Cancel();
            Assert.True(_Cancelled);
        }
    }
}
