using BravaLor.Datasource2;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

// The tests share the stand-in services and their data, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    /// <summary>
    /// Plays the scheduler: runs a preview or an import of a plug-in and keeps what its events hand
    /// on (the records of the bulk-insert files, deletions, outcome).
    /// </summary>
    internal class Scheduler
    {
        public readonly List<TBulkInsertRecord> Added = new List<TBulkInsertRecord>();
        public readonly HashSet<string> Deleted = new HashSet<string>();
        public readonly List<string> Log = new List<string>();
        public int? Completed;
        public string Failed;
        public bool Purged;

        public static TDatasourceGetDataResult Preview(IDatasource aDatasource, object aSettings, int aRequestSize = 100)
        {
            return aDatasource.GetData(new TDatasourceDataPreviewRequest() { JsonDatasourceSettings = Json(aSettings), Reference = "test", RequestSize = aRequestSize });
        }

        public static Scheduler Export(IDatasource aDatasource, object aSettings, string aGuid, bool aFull, object aFields = null, int aPortionSize = 10000)
        {
            Scheduler _Scheduler = new Scheduler();
            aDatasource.OnLog += (s, e) => _Scheduler.Log.Add(e.Level + ": " + e.Message);
            aDatasource.OnPurge += (s, e) => _Scheduler.Purged = true;
            aDatasource.OnAddData += (s, e) => _Scheduler.Added.AddRange(e.BulkInsertFiles.SelectMany(f => ReadBulkInsertFile(f.FileName)));
            aDatasource.OnDeleteData += (s, e) => _Scheduler.Deleted.UnionWith(e.Data);
            aDatasource.OnCompleted += (s, e) => _Scheduler.Completed = e.TotalCount;
            aDatasource.OnFailed += (s, e) => _Scheduler.Failed = e.Error;
            aDatasource.Export(new TDatasourceSchedulerUpdateTask()
            {
                IntegrationGuid = aGuid,
                UpdateReference = "test",
                DatasourceSettings = Json(aSettings),
                DatasourceFields = aFields == null ? null : Json(aFields),
                NumberSettings = Json(new { CountryCode = "31", AreaCode = "20" })
            }, aFull, aPortionSize);
            return _Scheduler;
        }

        /// <summary>
        /// Runs a full import, then aChange on the stand-in's data, then a delta import, and puts
        /// the data back.
        /// </summary>
        public static Scheduler[] FullThenDelta(Func<IDatasource> aCreate, object aSettings, string aDataFile, Action<JObject> aChange)
        {
            string _Guid = NewGuid();
            Scheduler _Full = Export(aCreate(), aSettings, _Guid, true);
            using (StubData.Change(aDataFile, aChange))
            {
                return new[] { _Full, Export(aCreate(), aSettings, _Guid, false) };
            }
        }

        public static string NewGuid()
        {
            return "test-" + Guid.NewGuid();
        }

        public static string Json(object aValue)
        {
            return aValue as string ?? JsonConvert.SerializeObject(aValue);
        }

        public IEnumerable<string> Numbers { get { return Added.Select(r => r.Number); } }

        public TBulkInsertRecord Record(string aNumber)
        {
            return Added.Single(r => r.Number == aNumber);
        }

        public static List<TBulkInsertRecord> ReadBulkInsertFile(string aFileName)
        {
            using (GZipStream _Stream = new GZipStream(File.OpenRead(aFileName), CompressionMode.Decompress))
            using (StreamReader _Reader = new StreamReader(_Stream))
            {
                return JsonConvert.DeserializeObject<List<TBulkInsertRecord>>(_Reader.ReadToEnd());
            }
        }
    }

    /// <summary>
    /// Reads a token that a plug-in keeps in the registry (DPAPI for the current account only, UTF-16).
    /// </summary>
    internal static class StoredToken
    {
        public static string Read(string aKey, string aValueName, byte[] aEntropy)
        {
            object _Value = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BravaLor\Datasources\" + aKey)?.GetValue(aValueName);
            if (_Value == null)
            {
                return null;
            }
            byte[] _Data = System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(_Value.ToString()), aEntropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return System.Text.Encoding.Unicode.GetString(_Data);
        }
    }

    /// <summary>
    /// The stand-in services' data in $STUB_DATA, which they read on every request.
    /// </summary>
    internal static class StubData
    {
        public static string PathOf(string aName)
        {
            string _Folder = Environment.GetEnvironmentVariable("STUB_DATA");
            Assert.False(string.IsNullOrEmpty(_Folder), "run the tests under stubs/with-stubs");
            return Path.Combine(_Folder, aName + ".json");
        }

        /// <summary>
        /// Changes a data file until the result is disposed.
        /// </summary>
        public static IDisposable Change(string aName, Action<JObject> aChange)
        {
            string _Path = PathOf(aName);
            string _Original = File.ReadAllText(_Path);
            JObject _Data = JObject.Parse(_Original);
            aChange(_Data);
            File.WriteAllText(_Path, _Data.ToString());
            return new Restore(() => File.WriteAllText(_Path, _Original));
        }

        private class Restore : IDisposable
        {
            private readonly Action mRestore;

            public Restore(Action aRestore)
            {
                mRestore = aRestore;
            }

            public void Dispose()
            {
                mRestore();
            }
        }
    }
}
