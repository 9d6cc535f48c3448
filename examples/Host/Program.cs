/*
 * A console host that plays the scheduler for one plug-in. The first argument picks a datasource
 * from a case-insensitive table, the second chooses preview, export or info, and the third names a
 * settings JSON file that is read as text. Handlers attached before the call print the events
 * raised, and the add-data handler opens each bulk file as GZip-compressed JSON and lists its
 * records. The exit code is 2 for bad usage, 1 if the call throws or OnFailed or OnCancelled
 * fired, and 0 otherwise.
 */
using BravaLor.Datasource2;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Host
{
    /// <summary>
    /// Does the scheduler's part for one plug-in: creates it by type, calls preview, export or info,
    /// and prints every event it raises.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The table holds factories, so only the chosen plug-in is constructed; keys ignore case,
        /// so "exactonline" also matches.
        /// </summary>
        private static readonly Dictionary<string, Func<IDatasource>> cDatasources = new Dictionary<string, Func<IDatasource>>(StringComparer.OrdinalIgnoreCase)
        {
            { "SoldeDex", () => new RUCS2017DatasourceSoldeDex.TDatasourceSoldeDex() },
            { "BusinessCentral", () => new RUCS2017DatasourceBusinessCentral.TDatasourceBusinessCentral() },
            { "Efficy", () => new RUCS2017DatasourceEfficy.TDatasourceEfficy() },
            { "ExactOnline", () => new RUCS2017DatasourceExactOnline2022.TDatasourceExactOnline() },
            { "FileVine", () => new RUCS2017DatasourceFileVine.TDatasourceFileVine() },
            { "Odoo", () => new RUCS2017DatasourceOdoo.TDatasourceOdoo() },
            { "QuickBooks", () => new RUCS2017DatasourceQuickbooks.TDatasourceQuickbooks() },
            { "Zendesk", () => new ZentaRen.TDatasourceZendesk() },
        };

        public static int Main(string[] aArgs)
        {
            // Only the argument count and the type are checked here; missing command arguments
            // such as aArgs[3] for export or info throw inside the try and give exit code 1.
            if (aArgs.Length < 3 || !cDatasources.ContainsKey(aArgs[0]))
            {
                Console.Error.WriteLine("usage: Host.exe <" + string.Join("|", cDatasources.Keys) + "> preview <settings.json> [rows]");
                Console.Error.WriteLine("       Host.exe <type> export <settings.json> <integration-guid> full|delta [number-settings.json]");
                Console.Error.WriteLine("       Host.exe <type> info <settings.json> <info>");
                return 2;
            }
            IDatasource _Datasource = cDatasources[aArgs[0]]();
            string _Settings = File.ReadAllText(aArgs[2]);
            // The OnFailed and OnCancelled handlers clear this, because an export can end badly
            // without throwing.
            bool _Ok = true;

            _Datasource.OnLog += (s, e) => Console.WriteLine("log {0}: {1}", e.Level, e.Message);
            _Datasource.OnStatusChanged += (s, e) => Console.WriteLine("status: {0}", e.Status);
            _Datasource.OnProgressInfo += (s, e) => Console.WriteLine("progress: {0} {1}/{2}, inserted {3}", e.Status, e.Progress, e.TotalRecords, e.InsertCount);
            _Datasource.OnPurge += (s, e) => Console.WriteLine("purge: a full import replaces all records");
            _Datasource.OnAddData += (s, e) =>
            {
                foreach (TDatasourceBulkInsertFileInfo _File in e.BulkInsertFiles)
                {
                    Console.WriteLine("add: {0} records in {1}", _File.Records, _File.FileName);
                    // Each file is read whole as a JSON array of records before printing, so large
                    // portions are held in memory.
                    using (GZipStream _Stream = new GZipStream(File.OpenRead(_File.FileName), CompressionMode.Decompress))
                    using (StreamReader _Reader = new StreamReader(_Stream))
                    {
                        foreach (TBulkInsertRecord _Record in JsonConvert.DeserializeObject<List<TBulkInsertRecord>>(_Reader.ReadToEnd()))
                        {
                            Console.WriteLine("  {0} {1} {2}", _Record.RusId, _Record.Number, _Record.Info);
                        }
                    }
                }
            };
            _Datasource.OnDeleteData += (s, e) => Console.WriteLine("delete: {0}", string.Join(", ", e.Data));
            _Datasource.OnCompleted += (s, e) => Console.WriteLine("completed: {0} records", e.TotalCount);
            _Datasource.OnFailed += (s, e) => { Console.WriteLine("failed: {0}", e.Error); _Ok = false; };
            _Datasource.OnCancelled += (s, e) => { Console.WriteLine("cancelled"); _Ok = false; };

            try
            {
                switch (aArgs[1])
                {
                    case "preview":
                        // RequestSize defaults to 100; a non-numeric fourth argument makes
                        // int.Parse throw, which exits with 1.
                        TDatasourceGetDataResult _Result = _Datasource.GetData(new TDatasourceDataPreviewRequest()
                        {
                            JsonDatasourceSettings = _Settings,
                            Reference = "Host preview",
                            RequestSize = aArgs.Length > 3 ? int.Parse(aArgs[3]) : 100
                        });
                        Console.WriteLine("total: {0}", _Result.TotalRecords);
                        Console.WriteLine("fields: {0}", JsonConvert.SerializeObject(_Result.DatasourceFields));
                        foreach (string[] _Row in _Result.DatasourceRows)
                        {
                            Console.WriteLine("row: {0}", JsonConvert.SerializeObject(_Row));
                        }
                        break;
                    case "export":
                        // Only the exact word "full" asks for a full import, and any other fifth
                        // argument asks for delta; number settings are read from a sixth argument
                        // when one is given.
                        _Datasource.Export(new TDatasourceSchedulerUpdateTask()
                        {
                            IntegrationGuid = aArgs[3],
                            UpdateReference = "Host export",
                            Name = aArgs[0],
                            DatasourceType = aArgs[0],
                            DatasourceSettings = _Settings,
                            NumberSettings = aArgs.Length > 5 ? File.ReadAllText(aArgs[5]) : null
                        }, aArgs[4] == "full");
                        break;
                    case "info":
                        // GetInfo takes its request as a JSON string, so it is serialized here,
                        // and the result is printed as indented JSON.
                        object _Info = _Datasource.GetInfo(JsonConvert.SerializeObject(new TDatasourceInfoRequest()
                        {
                            JsonDatasourceSettings = _Settings,
                            Reference = "Host info",
                            Info = aArgs[3]
                        }));
                        Console.WriteLine("info: {0}", JsonConvert.SerializeObject(_Info, Formatting.Indented));
                        break;
                    default:
                        Console.Error.WriteLine("unknown command " + aArgs[1]);
                        return 2;
                }
            }
            catch (Exception e)
            {
                // Preview and info failures arrive here; a datasource built on TDatasourceBase
                // reports export failures through OnFailed instead.
                Console.WriteLine("error: {0}", e.Message);
                return 1;
            }
            return _Ok ? 0 : 1;
        }
    }
}
