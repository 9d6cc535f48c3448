using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace BravaLor.Datasource2
{
    // Support classes for passing the result from datasource plugin (Start => Progress* => Commit)

    public class TDatasourceGetDataResult
    {
        /// <summary>
        /// -1 means unknown. Consumers must not use it as a count.
        /// </summary>
        public int TotalRecords { get; set; } = -1;  // -1 means that the datasource implementation can't estimate the total
        public object DatasourceSettings { get; set; }
        public List<TDatasourceField> DatasourceFields { get; set; }
        public List<string[]> DatasourceRows { get; set; }
    }


    public class TDatasourceField
    {
        public string Identifier { get; set; }
        public string FieldLabel { get; set; }
        public bool Disabled { get; set; } = false;
        public TDatasourceFieldTypeEnum FieldType { get; set; }
    }
  
    public class TBulkInsertRecord
    {
        /// <summary>
        /// The delta logic compares records only by RusId, so two records with the same id count as
        /// one.
        /// </summary>
        public long RusId { get; set; }  // an internal identifier computed by the datasource plugin, must be the same for two records if every value is the identical
        public string Number { get; set; }
        public string Info { get; set; }
    }

    public class TDatasourceSchedulerUpdateTask
    {
        public string IntegrationGuid { get; set; }
        public string UpdateReference { get; set; }
        public TDatasourceSchedulerAction ActionId { get; set; }
        public string Name { get; set; }
        public string DatasourceType { get; set; }
        public string DatasourceSettings { get; set; }
        public string DatasourceFields { get; set; }
        public string NumberSettings { get; set; }
        public string ProgressUrl { get; set; }
    }

    //////////////////////////////////////////////////////////////////
    public class TDatasourceSupport
    {
        /// <summary>
        /// Writes "&lt;full name&gt;.gz" next to the source file. The source file is left in place.
        /// </summary>
        public static string CompressFile(FileInfo aUncompressedFileInfo)
        {
            string _CompressedFilePath = aUncompressedFileInfo.FullName + ".gz";

            using (FileStream _OriginalFileStream = aUncompressedFileInfo.OpenRead())
            {
                // Hidden files and files already ending in .gz are skipped. The .gz path is still
                // returned even though nothing was written.
                if ((File.GetAttributes(aUncompressedFileInfo.FullName) & FileAttributes.Hidden) != FileAttributes.Hidden & aUncompressedFileInfo.Extension != ".gz")
                {
                    using (FileStream _CompressedFileStream = File.Create(_CompressedFilePath))
                    {
                        using (GZipStream _GZipStream = new GZipStream(_CompressedFileStream, CompressionMode.Compress))
                        {
                            _OriginalFileStream.CopyTo(_GZipStream);
                        }
                    }
                }
            }

            return _CompressedFilePath;
        }


        /// <summary>
        /// Serializes the records to a uniquely named JSON file in the temp folder. Returns the
        /// compressed path, and the uncompressed JSON file stays on disk.
        /// </summary>
        public static string SaveBulkInsertFile
            (HashSet<TBulkInsertRecord> aPhoneNumberRecords, string aTempFolderPath)
        {
            string _TempFilePath = Path.Combine(aTempFolderPath, string.Format("file-{0}.json", Guid.NewGuid()));

            File.WriteAllText(_TempFilePath, JsonConvert.SerializeObject(aPhoneNumberRecords));

            return CompressFile(new FileInfo(_TempFilePath));
        }

        /// <summary>
        /// Decrypts a token kept in the registry. Tokens are protected for the account that runs
        /// the import, so no other account on this machine can read them; one protected at machine
        /// scope before is still read.
        /// </summary>
        public static byte[] UnprotectToken(byte[] aProtectedData, byte[] aEntropy)
        {
            try
            {
                return ProtectedData.Unprotect(aProtectedData, aEntropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException)
            {
                return ProtectedData.Unprotect(aProtectedData, aEntropy, DataProtectionScope.LocalMachine);
            }
        }
    }
}
