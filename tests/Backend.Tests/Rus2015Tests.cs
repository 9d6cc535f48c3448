/*
 * Tests the BravaLor.Datasources library through ContactsDatasource reading the example contacts
 * file. It covers GetData trimming and field detection, and Export paging with its OnNextData,
 * OnCompleted and OnCancelled events. It also covers the phone-number heuristics, HashFile's delta
 * bookkeeping and the COM wrapper's comma-text answers. Each test builds its own datasource, so
 * event handlers and counters do not carry over between tests.
 */
using BravaLor.Datasources.RUS2015;
using BravaLor.Datasources.RUS2015.Exceptions;
using BravaLor.Datasources.RUS2015.Interface;
using BravaLor.Datasources.RUS2015.Utilities;
using Newtonsoft.Json;
using Rus2015;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The BravaLor.Datasources library through the example's contacts datasource (5 records in 2 endpoints).
    /// </summary>
    public class Rus2015Tests
    {
        /// <summary>
        /// Resolved against the test run's working folder, five levels up; moving the build output
        /// folder breaks this path.
        /// </summary>
        private static readonly string cContacts = Path.GetFullPath("../../../../../examples/Rus2015/contacts.json");
        private static readonly string cSettings = JsonConvert.SerializeObject(new { File = cContacts });

        /// <summary>
        /// A subclass only so a test can reach TestPropertyAsPhoneNumberField.
        /// </summary>
        private class SampledDatasource : ContactsDatasource
        {
            /// <summary>
            /// Because of params, IsPhoneField("Phone", null) passes a null Sample array, while
            /// IsPhoneField("Telefoon") passes an empty one.
            /// </summary>
            public bool IsPhoneField(string Property, params object[] Sample)
            {
                return TestPropertyAsPhoneNumberField(Property, Sample);
            }
        }

        [Fact]
        public void GetDataTrimsToSizeAndDetectsThePhoneFields()
        {
            // Size 3 with RequestSize 2 still gives exactly three records, so the result is cut to
            // Size, not to whole requests.
            DatasourceGetDataResult result = new ContactsDatasource().GetData(new DatasourceGetDataRequest { JsonDatasourceSettings = cSettings, Reference = "test", Size = 3, RequestSize = 2 });

            Assert.Equal(3, result.Data.Count());
            Assert.Equal(-1, result.TotalRecords);
            Assert.Contains("{\"Identifier\":\"PhoneNumber\",\"FieldLabel\":\"Phone\",\"FieldType\":\"Phone number\"}", result.JsonDatasourceFields);
            // The first three records' PhoneLabel values, in file order.
            Assert.Equal(new[] { "phone", "mobile", "phone" }, result.Data.Cast<Dictionary<string, string>>().Select(r => r["PhoneLabel"]));

            // Argument errors come back wrapped. A missing Reference gives an
            // ArgumentNullException inside a DatasourceException, and RequestSize 0 gives an
            // ArgumentOutOfRangeException.
            Assert.IsType<ArgumentNullException>(Assert.Throws<DatasourceException>(() => new ContactsDatasource().GetData(new DatasourceGetDataRequest { JsonDatasourceSettings = cSettings })).InnerException);
            Assert.IsType<ArgumentOutOfRangeException>(Assert.Throws<DatasourceException>(() => new ContactsDatasource().GetData(new DatasourceGetDataRequest { JsonDatasourceSettings = cSettings, Reference = "test", RequestSize = 0 })).InnerException);
        }

        [Fact]
        public void ExportHandsOnPagesAndCountsThemOnCompletion()
        {
            ContactsDatasource datasource = new ContactsDatasource();
            List<int> pages = new List<int>();
            int? completed = null;
            datasource.OnNextData += (s, e) => pages.Add(e.Data.Count());
            datasource.OnCompleted += (s, e) => completed = e.TotalCount;
            datasource.Export(new DatasourceExportRequest { JsonDatasourceSettings = cSettings, Reference = "test", TenantGuid = "t", IntegrationGuid = "i", PageSize = 2 });

            // Five records in pages of two give 2, 2 and then the remaining 1, and OnCompleted
            // reports all five.
            Assert.Equal(new[] { 2, 2, 1 }, pages);
            Assert.Equal(5, completed);

            // A page size of 0 is refused instead of handing on empty pages for ever.
            Task<DatasourceException> zeroPages = Task.Run(() => Assert.Throws<DatasourceException>(() => new ContactsDatasource().Export(new DatasourceExportRequest { JsonDatasourceSettings = cSettings, Reference = "test", TenantGuid = "t", IntegrationGuid = "i", PageSize = 0 })));
            // Runs on a task with a ten-second wait, so an export that loops fails the test
            // instead of hanging it.
            Assert.True(zeroPages.Wait(10000));
            Assert.IsType<ArgumentOutOfRangeException>(zeroPages.Result.InnerException);
        }

        [Fact]
        public void CancelStopsAnExportAndIsReportedAtOnceWhenIdle()
        {
            ContactsDatasource datasource = new ContactsDatasource();
            int pages = 0, cancelled = 0;
            bool completed = false;
            // The handler cancels inside the first page, with one record per page and per request.
            // The export stops after exactly one page; OnCancelled fires once and OnCompleted
            // never.
            datasource.OnNextData += (s, e) => { pages++; datasource.Cancel(); };
            datasource.OnCancelled += (s, e) => cancelled++;
            datasource.OnCompleted += (s, e) => completed = true;
            datasource.Export(new DatasourceExportRequest { JsonDatasourceSettings = cSettings, Reference = "test", TenantGuid = "t", IntegrationGuid = "i", PageSize = 1, RequestSize = 1 });

            Assert.Equal(1, pages);
            Assert.Equal(1, cancelled);
            Assert.False(completed);

            ContactsDatasource idle = new ContactsDatasource();
            idle.OnCancelled += (s, e) => cancelled++;
            // With no export running, Cancel raises OnCancelled at once, taking the shared counter
            // from 1 to 2.
            idle.Cancel();
            Assert.Equal(2, cancelled);
        }

        [Fact]
        public void PhoneNumbersAreRecognisedByNameOrBySample()
        {
            Assert.True(DatasourceBase.IsPhoneNumber("+31 20 123 4567"));
            Assert.True(DatasourceBase.IsPhoneNumber("020-1234567"));
            // A bare run of seven digits is rejected, and so is a longer digit run inside other
            // text.
            Assert.False(DatasourceBase.IsPhoneNumber("1234567"));
            Assert.False(DatasourceBase.IsPhoneNumber("Room 12345678"));

            SampledDatasource datasource = new SampledDatasource();
            Assert.True(datasource.IsPhoneField("Telefoon"));
            // Containing "Phone" is not enough: "PhoneId" is refused, while "Telefoon" is accepted
            // on its name alone.
            Assert.False(datasource.IsPhoneField("PhoneId"));
            Assert.False(datasource.IsPhoneField("Phone", null));
            // Ten objects, and only the last has a phone number in Note. The full set is
            // recognised, but the first nine on their own are not.
            object[] sample = Enumerable.Range(0, 9).Select(i => (object)new { Note = "none" }).Concat(new[] { new { Note = "+31 20 123 4567" } }).ToArray();
            Assert.True(datasource.IsPhoneField("Note", sample));
            Assert.False(datasource.IsPhoneField("Note", sample.Take(9).ToArray()));
        }

        [Fact]
        public void HashFileFindsNewChangedAndDeletedRecords()
        {
            string path = Path.GetTempFileName();
            using (HashFile first = new HashFile(path, true))
            {
                // Four records with Id 3 twice give three new hashes, because identical records
                // count once.
                Assert.Equal(3, first.NewHashRecords(new object[] { new { Id = 1 }, new { Id = 2 }, new { Id = 3 }, new { Id = 3 } }).Count());
                first.Save();
            }
            using (HashFile second = new HashFile(path, false))
            {
                // Compared with the saved file, Id 1 is unchanged, Id 2 is changed and Id 4 is
                // new, so records 2 and 4 come back.
                Assert.Equal(new object[] { 2, 4 }, second.NewHashRecords(new object[] { new { Id = 1 }, new { Id = 2, Name = "changed" }, new { Id = 4 } }).Select(r => (object)((dynamic)r.Data).Id));
                // The old hashes no longer matched belong to the former Id 2 and to Id 3, which
                // makes two deletions.
                Assert.Equal(2, second.GetDeleteHashes().Count());
                second.Save();
                // The saved file then holds one line per current record: Id 1, the changed Id 2
                // and Id 4.
                Assert.Equal(3, File.ReadAllLines(path).Length);
            }
            File.Delete(path);
        }

        [Fact]
        public void TheComWrapperAnswersInCommaText()
        {
            ContactsDelphiComDll comDll = new ContactsDelphiComDll();
            // The copy's name contains '=', which has to survive inside the "File=" setting
            // string.
            string contacts = Path.Combine(Path.GetTempPath(), "contacts=copy.json");
            File.Copy(cContacts, contacts, true);
            comDll.SetSettings("File=" + contacts);
            string progress = null;
            comDll.OnProgress += (index, count) => progress = index + "/" + count;

            // The answer is a quoted list of three quoted lists: the field identifiers, a code per
            // field in which only PhoneNumber differs, and the first record. Each level of nesting
            // doubles the inner quotes.
            Assert.Equal("\"\"\"Identifier\"\",\"\"DisplayName\"\",\"\"PhoneNumber\"\",\"\"PhoneLabel\"\",\"\"Type\"\"\",\"\"\"C\"\",\"\"C\"\",\"\"S\"\",\"\"C\"\",\"\"C\"\"\","
                + "\"\"\"C1\"\",\"\"Anna de Vries\"\",\"\"+31 20 555 0101\"\",\"\"phone\"\",\"\"customers\"\"\"", comDll.RequestData(1));

            string csv = Path.GetTempFileName();
            Assert.True(comDll.ExportData(csv));
            string[] lines = File.ReadAllLines(csv);
            // A header line plus the five records.
            Assert.Equal(6, lines.Length);
            Assert.Equal("5/5", progress);
            // Quotes inside a value are doubled in the CSV.
            Assert.Equal("\"C3\",\"Carla \"\"CJ\"\" Smit\",\"+31 6 5555 0103\",\"mobile\",\"customers\"", lines[4]);
            File.Delete(csv);
            File.Delete(contacts);
        }
    }
}
