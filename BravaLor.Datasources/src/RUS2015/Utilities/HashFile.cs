/*
 * Keeps a per-run file of record hashes so a sync can find records that are new or changed since
 * the last run, and hashes that no longer appear. The constructor creates a temp file for this
 * run's hashes and, unless told to discard history, copies the previous hash file into a temp
 * delete list. Each NewHashRecords call hashes a batch, removes the seen hashes from the delete
 * list, appends hashes to the new file, and returns only records whose hash was not in the
 * previous file. Save then removes duplicate lines and moves the new file over the previous one;
 * Undo deletes the temp files instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;

namespace BravaLor.Datasources.RUS2015.Utilities
{
    public class HashFile : IDisposable
    {
        /// <summary>
        /// Temp file that collects every hash seen in this run and becomes the current hash file on
        /// Save.
        /// </summary>
        private string _newHashFile;
        /// <summary>
        /// Temp copy of the previous hashes; entries still present after all batches belong to
        /// records that were not delivered again. It stays null when there was no previous file or
        /// it was deleted at construction.
        /// </summary>
        private string _deleteHashes;
        private readonly string _currentHashFile;

        public HashFile(string path, bool deleteCurrentHashFile)
        {
            this._currentHashFile = path;

            // Create temp place for file
            this._newHashFile = Path.GetTempFileName();

            //check if there are hashes
            if (File.Exists(this._currentHashFile))
            {
                // Deleting the previous file means every record in this run is treated as new and
                // no delete hashes are produced.
                if (deleteCurrentHashFile)
                    File.Delete(this._currentHashFile);
                else
                {
                    // _currentHashFile will be deleted in HashFile.Save()
                    this._deleteHashes = Path.GetTempFileName();
                    File.Copy(this._currentHashFile, this._deleteHashes, true);
                    // remove the hashes one by one from _deleteHashes in HashFile.NewHashRecords()
                }
            }
            // keep the new hashes in _newHashFile via HashFile.NewHashRecords()
        }

        public string HashFilePath
        {
            get { return this._currentHashFile; }
        }

        /// <summary>
        /// Returns false when there is no previous file; NewHashRecords calls made after a deletion
        /// treat every record as new.
        /// </summary>
        public bool ClearHashFile()
        {
            if (File.Exists(this._currentHashFile))
            {
                File.Delete(this._currentHashFile);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Compares the incoming record to records in the last sync file and produces a new hash file of all hashes based on this run of the code.
        /// </summary>
        /// <param name="data"></param>
        /// <returns>records that are new or updated</returns>
        public IEnumerable<HashRecord> NewHashRecords(IEnumerable<object> data)
        {
            var hashRecords = this.calculateHashRecords(data);

            if ((this._deleteHashes != null) && File.Exists(this._deleteHashes))
            {
                // Any hash delivered in this batch is still in use, so it is removed from the
                // delete list; Except also collapses duplicate lines.
                var remainingDeleteHashes = File.ReadAllLines(this._deleteHashes).Except(hashRecords.Select(h => h.Hash));
                File.WriteAllLines(this._deleteHashes, remainingDeleteHashes);
            }

            if (File.Exists(this._currentHashFile))
            {
                // existing holds batch hashes also found in the previous file, that is, unchanged
                // records. Example: previous {a,b} and batch {b,c} leave the delete list as {a},
                // set existing to {b}, return only the record for c, and append b and then c to
                // the new file.
                var existing = hashRecords.Select(h => h.Hash).Intersect(File.ReadAllLines(this._currentHashFile)).ToList();

                if (File.Exists(this._newHashFile))
                {
                    var current = File.ReadAllLines(this._newHashFile).Intersect(hashRecords.Select(h => h.Hash)).ToList();
                    existing = existing.Except(current).ToList();
                }
                
                // Unchanged records are left out of the result, but their hashes are still written
                // to the new file so the next run recognises them.
                hashRecords = hashRecords.Where(h => !existing.Contains(h.Hash));
                File.AppendAllLines(this._newHashFile, existing);
            }

            // The remaining hashes belong to new or changed records; any duplicate lines this
            // produces are removed by Save.
            File.AppendAllLines(this._newHashFile, hashRecords.Select(s => s.Hash));

            return hashRecords;
        }

        /// <summary>
        /// Returns an empty list when there is no delete list; read after all batches, it holds the
        /// previous hashes that were not seen in this run.
        /// </summary>
        public IEnumerable<string> GetDeleteHashes()
        {
            List<string> hashes = new List<string>();
            if ((this._deleteHashes != null) && File.Exists(this._deleteHashes))
            {
                hashes = File.ReadLines(this._deleteHashes).ToList();
            }
            return hashes;
        }

        public void Save()
        {
            // The whole file is read into memory first because the same path is overwritten next.
            var data = File.ReadAllLines(this._newHashFile);
            File.WriteAllLines(this._newHashFile, data.Distinct().ToArray());

            if (File.Exists(this._currentHashFile))
            {
                File.Delete(this._currentHashFile);
            }
            // File.Move needs the destination to be absent, which is why the previous file is
            // deleted first; afterwards the temp path no longer exists.
            File.Move(this._newHashFile, this._currentHashFile);
            if ((this._deleteHashes != null) && File.Exists(this._deleteHashes))
            {
                File.Delete(this._deleteHashes);
            }
        }

        /// <summary>
        /// Undoes any changes made to the hash file.
        /// </summary>
        public void Undo()
        {
            if ((this._newHashFile != null) && File.Exists(this._newHashFile))
            {
                File.Delete(this._newHashFile);
            }
            if ((this._deleteHashes != null) && File.Exists(this._deleteHashes))
            {
                File.Delete(this._deleteHashes);
            }
        }

        /// <summary>
        /// Counts lines including duplicates until Save runs; returns -1 once the file is gone, as
        /// after Save or Undo.
        /// </summary>
        public int HashesCount()
        {
            if (File.Exists(this._newHashFile))
            {
                return File.ReadLines(this._newHashFile).Count();
            }
            else
            {
                return -1;
            }
        }

        private IEnumerable<HashRecord> calculateHashRecords(IEnumerable<object> data)
        {
            var hashedData = new List<HashRecord>();
            // One SHA-256 instance hashes every record's UTF-8 JSON serialization, so the hash
            // changes whenever any serialized value changes.
            var sha = SHA256.Create();

            foreach (var r in data)
            {
                var json = JsonConvert.SerializeObject(r);
                var bytes = Encoding.UTF8.GetBytes(json);
                var hash = sha.ComputeHash(bytes);

                hashedData.Add(new HashRecord()
                {
                    Hash = ByteArrayToString(hash),
                    Data = r,
                });
            }

            sha.Dispose();

            // removing duplicates
            var ret = hashedData.GroupBy(r => r.Hash).Select(group => group.First()).ToList();

            return ret;
        }

        private static string ByteArrayToString(byte[] ba)
        {
            // Two lowercase hex digits per byte, so a SHA-256 hash becomes a 64-character string.
            StringBuilder str = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                str.AppendFormat("{0:x2}", b);
            return str.ToString();
        }

        /// <summary>
        /// Disposing does not remove the temp hash files; only Save and Undo delete them.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool disposed = false;
        SafeHandle handle = new SafeFileHandle(IntPtr.Zero, true);
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                handle.Dispose();
            }
            disposed = true;
        }
    }
}
