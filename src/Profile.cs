/*
 * Stores module images as files under a rooted base directory and records each module's id, class,
 * property flags and checksum, plus parent-child dependency rows, in a database file in the same
 * directory. The constructor creates or opens the directory and database, takes a lock on a
 * permission file whose sharing follows the requested access, and registers with the profiles it
 * points to so they consult it before deleting anything. Save writes the image file first and the
 * rows after; Remove marks a module unregistered, then deletes it and, level by level, its
 * children once no dependency row here or in any profile pointing at this one references them.
 * SwitchConnection moves the profile onto a shared executor by attaching its database under an
 * alias, after which every table name carries that prefix and discarded files follow the
 * executor's transaction events.
 */
using System;
using System.IO;
using System.Text;
using B = Agilent.B1500.Library;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using Agilent.B1500.Library.ServiceInterface;
using System.IO.Compression;
using Agilent.B1500.Library.Schema;

namespace Agilent.B1500.Library {
    public sealed class Profile : IDisposable {
        /// <summary>
        /// None opens no database and allows only the info-file calls; Read allows queries and
        /// loading; every insert, update or delete needs ReadWrite.
        /// </summary>
        public enum Access {
            None,
            Read,
            ReadWrite
        }

        private readonly string basePath;

        private const string dbFileName = "profile.db";

        private const string journalFileName = "profile.db-journal";

        private readonly string dbFilePath;

        private const string informationDataName = "inf.dat";

        /// <summary>
        /// Empty while the profile owns its executor; after SwitchConnection it is the alias plus
        /// "main." and is prefixed to every table name. It stays null for Access.None, which makes
        /// SwitchConnection throw.
        /// </summary>
        private string dbPrefix;

        private readonly Access access;

        /// <summary>
        /// Profiles that registered themselves here; IsRemovable asks each of them before a module
        /// may be deleted. The array is replaced, never modified in place.
        /// </summary>
        private Profile[] profilesPointingThis;

        /// <summary>
        /// When a child id is not found locally, its removal is forwarded to these profiles; a
        /// non-empty array also turns off the child existence check in VerifyIndependency.
        /// </summary>
        private Profile[] profilesPointingTo;

        /// <summary>
        /// When true, Remove and the removal it forwards to this profile do nothing.
        /// </summary>
        private readonly bool ignoreRemoval;

        private bool disposed;

        public static string DatabaseFileName {
            get { return dbFileName; }
        }

        public static string InformationFileName {
            get { return informationDataName; }
        }

        /// <summary>
        /// The base path must be non-empty and rooted; the array may be null but not contain null.
        /// Cases: existing directory with ReadWrite opens the lock unshared; existing directory
        /// with Read opens it read-shared; a missing directory with ReadWrite is created along with
        /// a fresh database and permission file; a missing directory with Read or None throws
        /// ArgumentException.
        /// </summary>
        public Profile(string basePath, Access profileAccess, Profile[] profilesPointingTo, bool ignoreRemoval) {
            Throw.ForNullOrEmpty(basePath);
            Throw.ForArrayContainsNull(profilesPointingTo);

            if (!System.IO.Path.IsPathRooted(basePath)) {
                throw new ArgumentException();
            }

            this.basePath = basePath;
            this.dbFilePath = System.IO.Path.Combine(this.basePath, dbFileName);
            this.access = profileAccess;
            this.profilesPointingThis = new Profile[0];
            this.profilesPointingTo = (profilesPointingTo != null) ? profilesPointingTo : new Profile[0];
            this.ignoreRemoval = ignoreRemoval;
            disposed = false;

            PermissionControl.Mode pmode = PermissionControl.Mode.Open;
            PermissionControl.Access paccess = PermissionControl.Access.Read;
            PermissionControl.Share pshare = PermissionControl.Share.Read;

            if (Directory.Exists(basePath)) {
                pmode = PermissionControl.Mode.Open;
                if (profileAccess == Access.ReadWrite) {
                    paccess = PermissionControl.Access.ReadWrite;
                    pshare = PermissionControl.Share.None;
                }
            } else {
                pmode = PermissionControl.Mode.Create;
                if (profileAccess == Access.ReadWrite) {
                    paccess = PermissionControl.Access.ReadWrite;
                    pshare = PermissionControl.Share.None;
                    Directory.CreateDirectory(basePath);
                } else {
                    throw new ArgumentException();
                }
            }

            // No database, sweeper or lock is opened, and the profile is not registered with the
            // ones it points to, so they never ask it about references.
            if (profileAccess == Access.None) {
                this.dbExecutor = null;
                this.sweeper = null;
                this.permission = null;
                return;
            }

            // The database is created before it is opened; registration comes last, so a failed
            // open never leaves this profile inside another profile's list.
            try {
                if (pmode == PermissionControl.Mode.Create) {
                    CreateProfile(this.dbFilePath);
                }
                this.dbExecutor = DbCommandExecutor.Open(this.dbFilePath);
                this.dbPrefix = string.Empty;
                this.sweeper = new ModuleFileSweeper(this.basePath);
                this.permission = new PermissionControl(this.basePath, pmode, paccess, pshare);

                registerProfile();
            }
            catch {
                Dispose(true);
                if (pmode == PermissionControl.Mode.Create) {
                    Directory.Delete(basePath, true);
                }
                throw;
            }
        }

        internal string BasePath {
            get { verifyInstance(); return basePath; }
        }

        private string informationDataFile {
            get { return CreateFullPath(informationDataName); }
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Unregisters first so the profiles pointed to stop consulting it, then closes or detaches
        /// the connection and the sweeper and releases the permission lock. Compaction of the
        /// database file is attempted afterwards and any exception from it is swallowed.
        /// </summary>
        private void Dispose(bool disposing) {
            if (!disposed) {
                if (disposing) {
                    unregisterProfile();
                    CloseConnection();
                    if (this.sweeper != null) {
                        this.sweeper.Close();
                    }
                    if (this.permission != null) {
                        this.permission.Dispose();
                    }
                }
                disposed = true;
                profilesPointingThis = null;
                profilesPointingTo = null;
                dbExecutor = null;
                try {
                    DbCommandExecutor.Compact(dbFilePath);
                }
                catch { }
            }
        }

        /// <summary>
        /// Needs read access; returns the stored image, decompressed when the module's flags say it
        /// was compressed.
        /// </summary>
        internal byte[] Load(ModuleInfo info) {
            verifyInstance();
            if (info == null) {
                throw new ArgumentNullException();
            }
            return LoadModuleFile(info);
        }

        /// <summary>
        /// Children are checked for existence before anything is written, so a missing child in a
        /// standalone profile leaves no file or row behind.
        /// </summary>
        internal void Save(ModuleInfo info, Guid[] dependonIds, byte[] data) {
            verifyInstance();
            if (info == null || data == null) {
                throw new ArgumentNullException();
            }
            VerifyIndependency(dependonIds);
            AddModule(info, dependonIds, data);
        }

        internal void Remove(Guid moduleId) {
            verifyInstance();
            RemoveModule(moduleId);
        }

        /// <summary>
        /// Returns null for Guid.Empty or an id with no row.
        /// </summary>
        internal ModuleInfo Query(Guid moduleId) {
            verifyInstance();
            AssertReadAccess();
            return QueryModuleInfo(moduleId);
        }

        internal ModuleInfo[] QueryByRelationId(Guid classId) {
            verifyInstance();
            AssertReadAccess();
            return QueryModuleByClassId(classId);
        }

        /// <summary>
        /// SaveInfo and LoadInfo check only that the profile is not disposed, not its access level.
        /// </summary>
        internal void SaveInfo(byte[] data) {
            verifyInstance();
            InfoFileOperator.SaveOnRename(informationDataFile, data);
        }

        /// <summary>
        /// Returns null when the info file does not exist.
        /// </summary>
        internal byte[] LoadInfo() {
            verifyInstance();
            string infoFile = informationDataFile;
            byte[] data = null;
            if (InfoFileOperator.Exists(infoFile)) {
                data = InfoFileOperator.Load(infoFile);
            }
            return data;
        }

        private void AssertReadWriteAccess() {
            if (access != Access.ReadWrite) {
                throw new NotSupportedException();
            }
        }

        private void AssertReadAccess() {
            if (access == Access.None) {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// The compression flag is set on the info before writing because both the file writer and
        /// the stored properties read it. Example: 4096 bytes are stored plain, 4097 bytes
        /// compressed. The checksum is taken over the uncompressed data, and Md5Hash is set on the
        /// info only after the module row is inserted.
        /// </summary>
        private void AddModule(ModuleInfo info, Guid[] children, byte[] data) {
            AssertReadWriteAccess();
            bool written = false;
            try {
                if (data.Length <= ThresholdSizeForCompression) {
                    info.Properties &= ~ModuleProperties.CompressionStore;
                } else {
                    info.Properties |= ModuleProperties.CompressionStore;
                }

                AddModuleFile(info, data);            
                written = true;

                // One dependency row per child, with this module as parent; duplicates in the
                // array produce duplicate rows, each counted by QueryRefCount.
                if (children != null) {
                    foreach (Guid id in children) {
                        string q = string.Format("INSERT INTO {0}dependencies(parent,child) VALUES('{1}','{2}');",
                            dbPrefix, info.ModuleId.ToString(), id.ToString());
                        dbExecutor.ExecuteNonQuery(q);
                    }
                }

                string md5sum = Md5Checksum.HexDigest(data);
                string query = string.Format("INSERT INTO {0}modules(guid,class,properties,md5sum) VALUES('{1}','{2}',{3},'{4}');",
                    dbPrefix, info.ModuleId.ToString(), info.RelationId.ToString(), (int)info.Properties, md5sum);
                dbExecutor.ExecuteNonQuery(query);
                info.Md5Hash = md5sum;
            }
            catch {
                // A file that was there before this call is not this call's to delete.
                if (written) {
                    try {
                        System.IO.File.Delete(CreateFullPath(info.RealFilePath));
                    }
                    catch { }
                }
                throw;
            }
        }

        /// <summary>
        /// A module with none of the three flags first gets Unregistered persisted, which needs
        /// ReadWrite; a module already carrying a flag is not rewritten. Either way it is deleted
        /// only if IsRemovable finds no referencing row. Example: a registered module with one
        /// parent row is marked Unregistered and kept, and a later removal of that parent can
        /// delete it.
        /// </summary>
        private void RemoveModule(Guid moduleId) {
            if (ignoreRemoval) { return; } //Do not remove

            ModuleInfo info = QueryModuleInfo(moduleId);
            if (info == null) { return; } //Already removed

            if ((info.Properties & (ModuleProperties.ReferencingBiasReference
                                    | ModuleProperties.ReferencingAdhocCorrReference
                                    | ModuleProperties.Unregistered)) == 0) {
                info.Properties |= ModuleProperties.Unregistered;
                AssertReadWriteAccess();
                string query = string.Format("UPDATE {0}modules SET properties={1} WHERE guid='{2}';",
                    dbPrefix, (int)info.Properties, info.ModuleId.ToString());
                dbExecutor.ExecuteNonQuery(query);
            }
            
            if (IsRemovable(info.ModuleId)) {
                Guid[] childModules = RemoveEntity(info);
                RemoveChildModule(childModules);
            }
        }

        /// <summary>
        /// Reached only from another profile's RemoveChildModule. Unlike RemoveModule it never
        /// marks anything: a module with none of the three flags is still registered here and
        /// survives.
        /// </summary>
        private void RemoveModuleInternal(Guid moduleId) {
            verifyInstance();
            if (ignoreRemoval) { return; } //Do not remove

            ModuleInfo info = QueryModuleInfo(moduleId);
            if (info == null) { return; } //Already removed

            if (((info.Properties & (ModuleProperties.ReferencingBiasReference
                                | ModuleProperties.ReferencingAdhocCorrReference
                                | ModuleProperties.Unregistered)) != 0) &&
                IsRemovable(info.ModuleId)) {
                    Guid[] childModules = RemoveEntity(info);
                    RemoveChildModule(childModules);
            }
        }

        /// <summary>
        /// Processes one level of children per call: ids with no row here are forwarded to each
        /// profile this one points to, flagged and unreferenced ones are deleted, and their
        /// children form the next level. Example: A to B to C, all flagged; removing A returns [B],
        /// the level [B] yields [C], the level [C] yields nothing and recursion ends.
        /// </summary>
        private void RemoveChildModule(Guid[] moduleIds) {
            if (moduleIds == null || moduleIds.Length == 0) { return; }
            ArrayList grandChildModuleList = new ArrayList();
            foreach (Guid id in moduleIds) {
                ModuleInfo info = QueryModuleInfo(id);
                if (info == null) {
                    foreach (Profile profile in profilesPointingTo) {
                        profile.RemoveModuleInternal(id);
                    }
                }
                else {
                    if (((info.Properties & (ModuleProperties.ReferencingBiasReference
                                            | ModuleProperties.ReferencingAdhocCorrReference
                                            | ModuleProperties.Unregistered)) != 0) &&
                        IsRemovable(id)) {
                        Guid[] grandChildModules = RemoveEntity(info);
                        grandChildModuleList.AddRange(grandChildModules);
                    }
                }
            }
            RemoveChildModule((Guid[])grandChildModuleList.ToArray(typeof(Guid)));
        }

        //ModuleInfo is Module which need to remove
        //This function is for remove Module
        private Guid[] RemoveEntity(ModuleInfo info) {
            // Children are read before the dependency rows go, since deleting those rows is what
            // drops each child's reference count toward zero.
            Guid[] childModules = QueryModuleChildren(info.ModuleId);

            AssertReadWriteAccess();
            string childDeleteQuery = string.Format("DELETE FROM {0}dependencies WHERE parent='{1}';",
                dbPrefix, info.ModuleId.ToString());
            dbExecutor.ExecuteNonQuery(childDeleteQuery);

            string deleteQuery = string.Format("DELETE FROM {0}modules WHERE guid='{1}';",
                dbPrefix, info.ModuleId.ToString());
            dbExecutor.ExecuteNonQuery(deleteQuery);

            // The file is not deleted here; it is handed to the sweeper.
            DiscardModuleFile(info);

            return childModules;
        }

        /// <summary>
        /// Any SystemException from reading or decompressing is rethrown wrapped in an
        /// ArgumentException.
        /// </summary>
        private byte[] LoadModuleFile(ModuleInfo info) {
            AssertReadAccess();
            try {
                byte[] image = ModuleFileOperator.Load(CreateFullPath(info.RealFilePath));
                if ((info.Properties & ModuleProperties.CompressionStore) != 0) {
                    return DecompressImage(image);
                }
                return image;
            }
            catch (SystemException se) {
                throw new ArgumentException("Failed to Load File:", se);
            }
        }

        /// <summary>
        /// Creates any missing subdirectory of the module's relative path before writing.
        /// </summary>
        private void AddModuleFile(ModuleInfo info, byte[] value) {
            if ((info.Properties & ModuleProperties.CompressionStore) != 0) {
                value = CompressImage(value);
            }
            string fullPath = CreateFullPath(info.RealFilePath);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
            ModuleFileOperator.SaveNew(fullPath, value);
        }

        private void DiscardModuleFile(ModuleInfo info) {
            // On a shared executor the sweeper's Init, CleanUp and Discard run on the Transacted,
            // Committed and Rollbacked events.
            sweeper.Add(info.RealFilePath);
        }

        /// <summary>
        /// True only when no dependency row here names the module as child and every registered
        /// dependent profile also returns true; this recurses through chains of profiles and stops
        /// at the first false.
        /// </summary>
        private bool IsRemovable(Guid moduleId) {
            bool result = QueryRefCount(moduleId) == 0;
            if (result) {
                foreach (Profile profile in profilesPointingThis) {
                    result = profile.IsRemovable(moduleId);
                    if (!result) {
                        break;
                    }
                }
            }
            return result;
        }

        private ModuleInfo QueryModuleInfo(Guid moduleId) {
            AssertReadAccess();
            if (moduleId == Guid.Empty) { return null; }
            string query = string.Format("SELECT * FROM {0}modules WHERE guid='{1}';",
                dbPrefix, moduleId.ToString());
            using (DbDataReader reader = dbExecutor.ExecuteQuery(query)) {
                // Returns the first matching row only.
                while (reader.Read()) {
                    return CreateModuleInfo(reader);
                }
            }
            return null;
        }

        /// <summary>
        /// Throws ArgumentException when no module has the id, and InvalidOperationException if the
        /// count query returns no row.
        /// </summary>
        private void AssertModuleExistence(Guid moduleId) {
            AssertReadAccess();
            string query = string.Format("SELECT count(*) FROM {0}modules WHERE guid='{1}';",
                dbPrefix, moduleId.ToString());
            using (DbDataReader reader = dbExecutor.ExecuteQuery(query)) {
                while (reader.Read()) {
                    if (reader.GetInt32(0) != 0) { return; }
                    throw new ArgumentException();
                }
            }
            throw new InvalidOperationException("SELECT COUNT(*) must return integer value");
        }

        private Guid[] QueryModuleChildren(Guid moduleId) {
            AssertReadAccess();
            ArrayList childList = new ArrayList();
            string query = string.Format("SELECT child FROM {0}dependencies WHERE parent='{1}';",
                dbPrefix, moduleId.ToString());

            using (DbDataReader reader = dbExecutor.ExecuteQuery(query)) {
                while (reader.Read()) {
                    Guid childId = new Guid(reader.GetString(0));
                    childList.Add(childId);
                }
            }
            return (Guid[])childList.ToArray(typeof(Guid));
        }

        /// <summary>
        /// Counts dependency rows naming the module as child, which is its number of parents in
        /// this profile.
        /// </summary>
        private int QueryRefCount(Guid moduleId) {
            string query = string.Format("SELECT count(*) FROM {0}dependencies WHERE child='{1}';",
                dbPrefix, moduleId.ToString());
            using (DbDataReader reader = dbExecutor.ExecuteQuery(query)) {
                while (reader.Read()) {
                    return reader.GetInt32(0);
                }
            }
            throw new InvalidOperationException("SELECT count (*) must return integer value.");
        }

        /// <summary>
        /// Skipped when the profile points to others, since children may then live in those
        /// profiles.
        /// </summary>
        private void VerifyIndependency(Guid[] children) {
            if (children == null) { return; }
            if (profilesPointingTo.Length != 0) { return; }
            foreach (Guid childId in children) {
                AssertModuleExistence(childId);
            }
        }

        /// <summary>
        /// Returns modules of the class newest first by row order; no access check is made here, as
        /// Query makes it.
        /// </summary>
        private ModuleInfo[] QueryModuleByClassId(Guid classId) {
            ArrayList list = new ArrayList();
            string query = string.Format("SELECT * FROM {0}modules WHERE class='{1}' ORDER BY ROWID DESC;",
                dbPrefix, classId.ToString());
            using (DbDataReader reader = dbExecutor.ExecuteQuery(query)) {
                while (reader.Read()) {
                    list.Add(CreateModuleInfo(reader));
                }
            }
            return (ModuleInfo[])list.ToArray(typeof(ModuleInfo));
        }

        private void TransactedEventHandler(object sender, EventArgs e) {
            if (sweeper != null) {
                sweeper.Init();
            }
        }

        private void CommittedEventHandler(object sender, EventArgs e) {
            if (sweeper != null) {
                sweeper.CleanUp();
            }
        }

        private void RollbackedEventHandler(object sender, EventArgs e) {
            if (sweeper != null) {
                sweeper.Discard();
            }
        }

        /// <summary>
        /// An owned executor is disposed; a shared one is only detached, with the handlers removed
        /// first. The trailing dot is cut: "p1main." becomes alias "p1main".
        /// </summary>
        private void CloseConnection() {
            if (dbExecutor != null) {
                if (dbPrefix == string.Empty) {
                    dbExecutor.Dispose();
                }
                else {
                    dbExecutor.Transacted -= new EventHandler(this.TransactedEventHandler);
                    dbExecutor.Committed -= new EventHandler(this.CommittedEventHandler);
                    dbExecutor.Rollbacked -= new EventHandler(this.RollbackedEventHandler);
                    dbExecutor.ExecuteNonQuery(string.Format("DETACH  DATABASE '{0}';", dbPrefix.Substring(0, dbPrefix.Length - 1)));
                }
            }
        }

        /// <summary>
        /// Allowed once, from an owned connection; a second call throws. Example: aliasbase "p1"
        /// gives prefix "p1main." and the file is attached as 'p1main', with single quotes in its
        /// path doubled for the SQL literal.
        /// </summary>
        internal void SwitchConnection(DbCommandExecutor executor, string aliasbase) {
            verifyInstance();
            Throw.ForNull(executor);
            Throw.ForNullOrEmpty(aliasbase);
            if (dbPrefix != string.Empty) { throw new InvalidOperationException(); }
            CloseConnection();
            this.dbExecutor = executor;
            dbPrefix = string.Format("{0}main.",aliasbase);
            dbExecutor.ExecuteNonQuery(string.Format("ATTACH DATABASE '{0}' AS '{1}';", dbFilePath.Replace("'", "''"), dbPrefix.Substring(0, dbPrefix.Length - 1)));
            dbExecutor.Transacted += new EventHandler(this.TransactedEventHandler);
            dbExecutor.Committed += new EventHandler(this.CommittedEventHandler);
            dbExecutor.Rollbacked += new EventHandler(this.RollbackedEventHandler);
        }

        /// <summary>
        /// Lets each profile pointed to ask this one through IsRemovable before deleting.
        /// </summary>
        private void registerProfile() {
            foreach (Profile profile in profilesPointingTo) {
                profile.RegisterDependentProfile(this);
            }
        }

        private void unregisterProfile() {
            foreach (Profile profile in profilesPointingTo) {
                // A store already disposed no longer asks this one about references.
                if (!profile.disposed) {
                    profile.UnregisterDependentProfile(this);
                }
            }
        }

        private void verifyInstance() {
            if (disposed) { throw new ObjectDisposedException(ToString()); }
        }

        /// <summary>
        /// A duplicate registration is ignored; the list is replaced by a copy one longer.
        /// </summary>
        private void RegisterDependentProfile(Profile profile) {
            verifyInstance();
            if (profile == null) { throw new ArgumentNullException(); }
            Profile[] list = profilesPointingThis;
            if (Array.IndexOf(list, profile) >= 0) { return; }
            Profile[] newList = new Profile[list.Length + 1];
            list.CopyTo(newList, 0);
            newList[newList.Length - 1] = profile;
            profilesPointingThis = newList;
        }

        /// <summary>
        /// Example: removing Q from [P, Q, R] copies P, then R into index 1, giving [P, R]; an
        /// absent profile changes nothing.
        /// </summary>
        private void UnregisterDependentProfile(Profile profile) {
            verifyInstance();
            if (profile == null) { throw new ArgumentNullException(); }
            Profile[] list = profilesPointingThis;
            int index = Array.IndexOf(list, profile);
            if (index < 0) { return; }
            Profile[] newList = new Profile[list.Length - 1];
            if (newList.Length > 0) {
                Array.Copy(list, 0, newList, 0, index);
                Array.Copy(list, index + 1, newList, index, newList.Length - index);
            }
            profilesPointingThis = newList;
        }

        private string CreateFullPath(string path) {
            return Path.Combine(basePath, path);
        }

        private readonly PermissionControl permission;

        private readonly ModuleFileSweeper sweeper;

        DbCommandExecutor dbExecutor;

        /// <summary>
        /// Columns are read by position; when column 3 holds a value it is passed as the fourth
        /// argument, otherwise column 4 is passed as the last.
        /// </summary>
        private static ModuleInfo CreateModuleInfo(DbDataReader reader) {
            return (!reader.IsDBNull(3)) ? new ModuleInfo(new Guid(reader.GetString(0)),
                                                            new Guid(reader.GetString(1)),
                                                            (ModuleProperties)reader.GetInt32(2),
                                                            reader.GetString(3), null)
                                        : new ModuleInfo(new Guid(reader.GetString(0)),
                                                            new Guid(reader.GetString(1)),
                                                            (ModuleProperties)reader.GetInt32(2),
                                                            null, reader.GetString(4));
        }

        /// <summary>
        /// Images up to this many bytes are stored uncompressed.
        /// </summary>
        private const int ThresholdSizeForCompression = 4 * 1024;

        private static byte[] CompressImage(byte[] image) {
            using (MemoryStream readStream = new MemoryStream(image)) {
                readStream.Position = 0;
                using (MemoryStream writeStream = new MemoryStream()) {
                    using (GZipStream compressor = new GZipStream(writeStream, CompressionMode.Compress)) {
                        byte[] buffer = new byte[1024];
                        int readSize;
                        while ((readSize = readStream.Read(buffer, 0, buffer.Length)) > 0) {
                            compressor.Write(buffer, 0, readSize);
                        }
                    }
                    // Read only after the GZipStream is disposed, so its final block has been
                    // flushed; ToArray still works on the closed MemoryStream.
                    return writeStream.ToArray();
                }
            }
        }

        private static byte[] DecompressImage(byte[] image) {
            using (MemoryStream readStream = new MemoryStream(image)) {
                readStream.Position = 0;
                using (MemoryStream writeStream = new MemoryStream()) {
                    using (GZipStream decompressor = new GZipStream(readStream, CompressionMode.Decompress)) {
                        byte[] buffer = new byte[1024];
                        int readSize;
                        while ((readSize = decompressor.Read(buffer, 0, buffer.Length)) > 0) {
                            writeStream.Write(buffer, 0, readSize);
                        }
                    }
                    return writeStream.ToArray();
                }
            }
        }

        /// <summary>
        /// Deletes any existing database file so the table schema is executed on a fresh file.
        /// </summary>
        static void CreateProfile(string dbpath) {
            Throw.ForNullOrEmpty(dbpath);
            if (File.Exists(dbpath)) {
                File.Delete(dbpath);
            }
            using (DbCommandExecutor dbExecutor = DbCommandExecutor.CreateNew(dbpath)) {
                dbExecutor.ExecuteNonQuery(TableSchema.ModuleTables);
            }
        }
    }
}
