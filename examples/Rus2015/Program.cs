/*
 * Console demo that needs two contacts JSON files and a CSV path. It first drives
 * ContactsDelphiComDll through a settings string. It then exports the first and then the second
 * contacts file through ContactsDatasource, printing each record the HashFile reports as new or
 * changed and each hash it lists as deleted. The hash file gets a unique name in the temp folder,
 * is opened again for the second export so that run is compared with the first, and is removed at
 * the end.
 */
using BravaLor.Datasources.RUS2015.Interface;
using BravaLor.Datasources.RUS2015.Utilities;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;

namespace Rus2015
{
    /// <summary>
    /// Drives the contacts datasource twice: through its COM class as the Delphi program would, and
    /// as an export whose pages go through a HashFile, once per version of the contacts file.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] Args)
        {
            // Exit code 2 marks a wrong argument count, and nothing is read or written before this
            // check.
            if (Args.Length != 3)
            {
                Console.Error.WriteLine("usage: Rus2015.exe <contacts.json> <contacts-v2.json> <export.csv>");
                return 2;
            }

            Console.WriteLine("== COM host");
            ContactsDelphiComDll comDll = new ContactsDelphiComDll();
            comDll.OnLog += log => Console.WriteLine("log: " + log);
            comDll.OnProgress += (index, count) => Console.WriteLine("progress: {0}/{1}", index, count);
            comDll.SetSettings("File=" + Path.GetFullPath(Args[0]));
            Console.WriteLine("Test: \"{0}\"", comDll.Test());
            Console.WriteLine("RequestData: " + comDll.RequestData(3));
            Console.WriteLine("ExportData: {0}", comDll.ExportData(Args[2]));
            Console.Write(File.ReadAllText(Args[2]));
            // Appending ".missing" to the path lets Test show what it reports when the File
            // setting points at a file that is not there.
            comDll.SetSettings("File=" + Path.GetFullPath(Args[0]) + ".missing");
            Console.WriteLine("Test with a missing file: \"{0}\"", comDll.Test());

            string hashFilePath = Path.Combine(Path.GetTempPath(), "Rus2015-example-" + Guid.NewGuid() + ".hash");
            // Run 1 exports Args[0] and run 2 exports Args[1] (Args[run - 1]), both against the
            // same hash file path.
            for (int run = 1; run <= 2; run++)
            {
                Console.WriteLine("== Export {0}", run);
                using (HashFile hashFile = new HashFile(hashFilePath, false))
                {
                    ContactsDatasource datasource = new ContactsDatasource();
                    datasource.OnNextData += (s, e) =>
                    {
                        foreach (HashRecord record in hashFile.NewHashRecords(e.Data))
                        {
                            Console.WriteLine("new or changed: " + JsonConvert.SerializeObject(record.Data));
                        }
                    };
                    datasource.OnCompleted += (s, e) => Console.WriteLine("completed: {0} records", e.TotalCount);
                    datasource.Export(new DatasourceExportRequest
                    {
                        JsonDatasourceSettings = JsonConvert.SerializeObject(new { File = Path.GetFullPath(Args[run - 1]) }),
                        Reference = "Rus2015 example",
                        TenantGuid = "example-tenant",
                        IntegrationGuid = "example-integration",
                        PageSize = 4
                    });
                    Console.WriteLine("deleted: " + string.Join(", ", hashFile.GetDeleteHashes().ToArray()));
                    // Save writes this run's hashes to hashFilePath, which the second run opens
                    // again, so run 2 reports only what differs from run 1.
                    hashFile.Save();
                }
            }
            File.Delete(hashFilePath);
            return 0;
        }
    }
}
