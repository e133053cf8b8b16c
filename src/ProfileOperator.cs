using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;

using Agilent.B1500.Library;
using Agilent.B1500.Library.Schema;
using Agilent.B1500.Library.ServiceInterface;

namespace Agilent.B1500.Library
{
    /// <summary>
    /// Operator on bundled device database.
    /// </summary>
    public class ProfileOperator : IDisposable
    {
		private bool disposed;
        private readonly string location;
        private readonly DbCommandExecutor commander;

        public interface ITransaction {
            void Commit();
            void Rollback();
        }

        public class Transaction : ITransaction {
            private IDbTransaction transaction;

            public Transaction(IDbTransaction transaction) {
                this.transaction = transaction;
            }

            /// <summary>
            /// Commit and Rollback each null the inner transaction, so only the first of them takes
            /// effect and later calls do nothing.
            /// </summary>
            void ITransaction.Commit() {
                if (transaction == null)
                    return;

                transaction.Commit();
                transaction = null;
            }

            void ITransaction.Rollback() {
                if (transaction == null)
                    return;

                transaction.Rollback();
                transaction = null;
            }
        }

        /// <param name="location">path of profile</param>
        public ProfileOperator(string location) {
            if (location == null) { throw new ArgumentNullException(); }
            // The trimmed path is used both for the existence check and as the stored Location.
            location = location.Trim();

            if (!Directory.Exists(location)) {
                throw new DirectoryNotFoundException(location);
            }

			disposed = false;
            this.location = location;
			commander = DbCommandExecutor.Open(Path.Combine(location, Profile.DatabaseFileName));
        }

        ~ProfileOperator() {
            Dispose(false);
        }
		
		void IDisposable.Dispose() {
            Dispose(true);
        }

		/// <summary>
		/// Dispose(false) from the finalizer still disposes commander, which a failed constructor
		/// leaves null; SuppressFinalize makes an explicit Dispose run it only once.
		/// </summary>
		protected virtual void Dispose(bool disposing) {
			if(!disposed) {
				if (commander != null) {
					commander.Dispose();
				}
				disposed = true;
				GC.SuppressFinalize(this);
			}
        }

        public string Location {
            get { return location; }
        }

        /// <summary>Opens transaction on operator.</summary>
        /// <returns>Transaction object.</returns>
        public ITransaction Transact() {
            return new Transaction(commander.BeginTransaction());
        }

        /// <summary>
        /// Test existence.
        /// </summary>
        public bool Contains(Guid id) {
            return TestExistence(id);
        }

        /// <summary>
        /// Gets module information from specified identifier.
        /// </summary>
        /// <exception cref="IOException">database missing.</exception>
        public ModuleInfo GetModuleInfoByModuleId(Guid id) {
            // Ids are formatted straight into the SQL text; a Guid's string form holds only hex
            // digits and dashes, so no quoting is needed.
            using (DbDataReader reader = commander.ExecuteQuery(String.Format("SELECT * FROM modules WHERE guid='{0}' LIMIT 1;", id.ToString()))) {
                // The loop returns on the first row, so it reads at most one row.
                while (reader.Read()) {
                    return ReadModuleInfo(reader);
                }
                return null;
            }
        }

        /// <summary>
        /// Gets all cadidate(s) derived from specified relation id.
        /// </summary>
        /// <exception cref="IOException">database missing.</exception>
        public List<ModuleInfo> GetModuleInfoByClassId(Guid id) {
            List<ModuleInfo> list = new List<ModuleInfo>();
            using (DbDataReader reader = commander.ExecuteQuery(String.Format("SELECT * FROM modules WHERE class='{0}';", id.ToString()))) {
                while (reader.Read()) {
                    list.Add(ReadModuleInfo(reader));
                }
            }
            return list;
        }

        /// <summary>
        /// Gets missing module(s).
        /// </summary>
        /// <exception cref="IOException">database missing.</exception>
        public List<Guid> GetMissingModules() {
            List<Guid> list = new List<Guid>();
            foreach (KeyValuePair<Guid, Guid> dependency in IterateDependencies()) {
                // A missing child that several modules depend on is added once for each
                // dependency, so the list can hold duplicates.
                if (!TestExistence(dependency.Value)) {
                    list.Add(dependency.Value);
                }
            }
            return list;
        }

        /// <summary>
        /// Gets module(s) that depend on specified module.
        /// </summary>
        /// <exception cref="IOException">database missing.</exception>
        public List<Guid> GetDependentModules(Guid id) {
            List<Guid> list = new List<Guid>();
            using (DbDataReader reader = commander.ExecuteQuery(String.Format("SELECT child FROM dependencies WHERE parent='{0}';", id.ToString()))) {
                while (reader.Read()) {
                    list.Add(new Guid(reader.GetString(0)));
                }
            }
            return list;
        }

        /// <summary>
        /// Imports file(s) and writes records into device database.
        /// </summary>
        /// <param name="path">path on source location.</param>
        /// <param name="module">root module information.</param>
        /// <param name="dependents">identifier(s) of dependent module(s).</param>
        public void Import(string path, ModuleInfo module, List<Guid> dependents) {
            if (path == null || module == null || dependents == null) { throw new ArgumentNullException(); }

            // Import is idempotent by module id; an existing module is not recopied and its
            // dependencies are not rewritten.
            if (TestExistence(module.ModuleId)) { return; } // skips already imported module

            string sourcePath = Path.Combine(path, module.RealFilePath);
            string destPath = Path.Combine(this.location, module.RealFilePath);
            // With no stored hash, the digest is taken over the decompressed content, not over the
            // file as it sits on disk.
            string hash = module.Md5Hash == null ? Md5Checksum.HexDigest(ReadBytes(path, module)) : module.Md5Hash;
            
            Directory.CreateDirectory(Path.GetDirectoryName(destPath));
            bool copied = false;
            try {
                // File.Copy without overwrite fails if the destination file already exists.
                File.Copy(sourcePath, destPath);
                copied = true;
                commander.ExecuteNonQuery(String.Format("INSERT INTO modules(guid,class,properties,md5sum) VALUES('{0}','{1}',{2},'{3}');",
                    module.ModuleId.ToString(),
                    module.RelationId.ToString(),
                    (int)module.Properties,
                    hash == null ? null : hash.Replace("'", "''")));
                for( int i = 0; i < dependents.Count; ++i ) {
                    Guid guid = dependents[i];
                    commander.ExecuteNonQuery(String.Format("INSERT INTO dependencies(parent,child) VALUES('{0}','{1}');",
                        module.ModuleId.ToString(),
                        guid.ToString()));
                }
            }
            catch {
                // Only the copied file is rolled back, never a file that was there before; rows
                // already inserted stay unless the caller wraps the call in Transact.
                if (copied) {
                    try { // An exception is ignored deliberately because following exception more informative.
                        File.Delete(destPath);
                    }
                    catch {
                    }
                }
                throw;
            }
        }

        /// <summary>Test existence via primary key.</summary>
        /// <exception cref="IOException">either access error or data missing.</exception>
        private bool TestExistence(Guid id) {
            // count(*) is read as a long, which matches the 64-bit integer the database returns
            // for counts.
            long count = (long)commander.ExecuteScalar(String.Format("SELECT count(*) FROM modules WHERE guid='{0}' LIMIT 1;", id.ToString()));
            return count == 1;
        }

        /// <exception cref="IOException">either access error or data missing.</exception>
        private IEnumerable<KeyValuePair<Guid, Guid>> IterateDependencies() {
            using (DbDataReader reader = commander.ExecuteQuery("SELECT parent,child FROM dependencies;")) {
                while (reader.Read()) {
                    yield return new KeyValuePair<Guid,Guid>(new Guid(reader.GetString(0)),new Guid(reader.GetString(1)));
                }
            }
        }

        private static ModuleInfo ReadModuleInfo(DbDataReader reader) {
            return new ModuleInfo( 
                new Guid(reader.GetString(0)), 
                new Guid(reader.GetString(1)), 
                (ModuleProperties)reader.GetInt32(2), 
                null,
                reader.GetString(4));
        }

        /// <summary>Reads module data.</summary>
        /// <exception cref="FileNotFoundException">path does not exist.</exception>
        /// <exception cref="SecurityException">IO error.</exception>
        private static byte[] ReadBytes(string path, ModuleInfo module) {
            // The hash input is read from FilePath, while the copy in Import uses RealFilePath.
            byte[] array = ReadBytes(Path.Combine(path, module.FilePath));
            return (module.Properties & ModuleProperties.Compressed) != 0 ? Decompress(array) : array;
        }

        /// <summary>Reads module data as raw bytes.</summary>
        /// <exception cref="FileNotFoundException">path does not exist.</exception>
        /// <exception cref="SecurityException">IO error.</exception>
        private static byte[] ReadBytes(string path) {
            using (FileStream stream = File.Open(path, FileMode.Open)) {
                byte[] bytes = new byte[stream.Length];
                // Reads until the whole buffer is filled, however few bytes each read returns.
                stream.ReadExactly(bytes, 0, bytes.Length);
                return bytes;
            }
        }

        /// <summary>Decompresses(gzip compressed) data.</summary>
        /// <exception cref="ArgumentNullException">bytes is null.</exception>
        /// <exception cref="SecurityException">IO error.</exception>
        private static byte[] Decompress(byte[] bytes) {
            using (MemoryStream source = new MemoryStream(bytes)) {
                source.Position = 0;

                using (MemoryStream destination = new MemoryStream()) {
                    using (GZipStream compressionStream = new GZipStream(source, CompressionMode.Decompress)) {
                        const int bufferSize = 4096;
                        byte[] buffer = new byte[bufferSize];
                        int readBytes = 0;
                        // The output is read in 4096-byte chunks until Read returns 0, because the
                        // decompressed size is not known ahead.
                        while ((readBytes = compressionStream.Read(buffer, 0, buffer.Length)) > 0) {
                            destination.Write(buffer, 0, readBytes);
                        }
                    }
                    return destination.ToArray();
                }

            }

        }

    }
}
