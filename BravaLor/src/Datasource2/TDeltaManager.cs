/*
 * Finds which records of an import are new and which earlier records have disappeared, by
 * comparing this run's RusId values with those saved by the previous run. The constructor loads
 * the previous ids for a delta update. NextData is then called once per portion. Only after the
 * last portion does DeleteIntegrationHashes hold the ids not seen again, and Commit saves this
 * run's ids for the next run. For a full import the old set stays empty, so every distinct record
 * counts as inserted and nothing is deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BravaLor.Datasource2
{
    public class TDeltaManager
    {
        private readonly string mHashFilePath;
        /// <summary>
        /// Shrinks as NextData sees ids again; what remains after the last portion is the deletion
        /// set.
        /// </summary>
        private SortedSet<long> mOldIntegrationHashes = new SortedSet<long>();
        /// <summary>
        /// Ids seen in this run, used both to skip duplicates across portions and as the content
        /// Commit writes.
        /// </summary>
        private SortedSet<long> mNewIntegrationHashes = new SortedSet<long>();

        protected HashSet<string> GetDeleteIntegrationHashes()
        {
            HashSet<string> _Results = new HashSet<string>();
            foreach (var _Hash in mOldIntegrationHashes) 
            {
                _Results.Add(_Hash.ToString());
            }
            return _Results;
        }

        protected void LoadOldHashesFromFile(string aFilePath)
        {
            using (StreamReader _SR = new StreamReader(aFilePath))
            {
                string _Line;
                while ((_Line = _SR.ReadLine()) != null)
                { 
                    // Expects one decimal long per line; a blank or non-numeric line makes Parse
                    // throw out of the constructor, and so does a missing file.
                    mOldIntegrationHashes.Add(Int64.Parse(_Line));
                }
            }
        }

        protected void SaveNewHashesToFile(string aFilePath)
        {
            // overwrite old content
            if (File.Exists(aFilePath)) 
            {
                File.Delete(aFilePath);
            }

            using (StreamWriter _SW = new StreamWriter(aFilePath))
            {
                foreach (var _Hash in mNewIntegrationHashes)
                {
                    // SortedSet enumerates in ascending order, so the file comes out in numeric
                    // order.
                    _SW.WriteLine(_Hash);
                }
            }
        }


        public TDeltaManager(string aHashFilePath, bool aDeltaUpdate)
        {
            mHashFilePath = aHashFilePath;
            if (aDeltaUpdate)
            {
                LoadOldHashesFromFile(mHashFilePath);
            }
        }

        /// <summary>
        /// Builds up a list with all new inserts, e.g. not present in the old datasource
        /// </summary>
        public HashSet<TBulkInsertRecord> NextData(HashSet<TBulkInsertRecord> aData)
        {
            var _InsertedData = new HashSet<TBulkInsertRecord>();

            // store all new and adds all insertable
            foreach (var record in aData)
            {
                if (!mNewIntegrationHashes.Contains(record.RusId))
                {
                    mNewIntegrationHashes.Add(record.RusId);
                    // Example: old {1,2,3}, portion ids 2,4,4. Id 2 is removed from old and not
                    // returned, the first 4 is returned, and the second 4 is skipped as a
                    // duplicate. New becomes {2,4} and old keeps {1,3} for deletion.
                    if (!mOldIntegrationHashes.Remove(record.RusId))
                    {
                        _InsertedData.Add(record);
                    }
                }
            }

            return _InsertedData;
        }

        public string Commit()
        {
            // saves the the new list to the file which can be used on next delta update
            try
            {
                SaveNewHashesToFile(mHashFilePath);
                // An empty string means success; on failure the exception message is returned
                // instead of thrown.
                return "";
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Builds a new set on every access.
        /// </summary>
        public HashSet<string> DeleteIntegrationHashes { get { return GetDeleteIntegrationHashes(); } }


        public static string IntegrationHashFilePath(string aIntegrationGuid)
        {
            SHA1 _SHA1 = SHA1.Create();
            // SHA-1 gives 20 bytes, written as 40 lowercase hex characters, so the same guid
            // always maps to the same file in the temp folder.
            byte[] _Hash = _SHA1.ComputeHash(Encoding.UTF8.GetBytes(aIntegrationGuid));
            StringBuilder stringBuilder = new StringBuilder(_Hash.Length * 2);
            foreach (byte b in _Hash)
            {
                stringBuilder.AppendFormat("{0:x2}", b);
            }
            return Path.Combine(Path.GetTempPath(), "Datasource64." + stringBuilder.ToString() + ".hash");
        }
    }
}
