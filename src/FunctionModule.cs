/*
 * Base class for modules that are stored through LibraryManager. Save serializes the instance, as
 * binary if its runtime type is marked serializable and as XML otherwise, stores it as a new data
 * module and removes the old one. All of this runs in one transaction held under a single static
 * lock. Before storing itself, Save finds public ModuleBinding fields and properties by
 * reflection, saves each bound module first and records the bindable ones' ids as dependencies.
 * The size queries read file lengths under the profile's base path and walk child modules through
 * a database file kept in that path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Agilent.B1500.Library.ServiceInterface;
using Agilent.B1500.Library.Schema;

namespace Agilent.B1500.Library {
	/// <summary>
	/// Subclasses marked [Serializable] are saved with BinaryFormatter. The NonSerialized fields
	/// here keep identity, save state and database handles out of that image.
	/// </summary>
	[Serializable]
	public class FunctionModule : IFunctionModule, IModuleLoadable, IDisposable {

		#region consts and statics
		[NonSerializedAttribute]
		private const string dbFileName = "profile.db";

		/// <summary>
		/// Allocation unit used to estimate on-disk size: a file of up to this many bytes counts as
		/// one cluster, and a larger file is rounded up to whole clusters.
		/// </summary>
		[NonSerializedAttribute]
		private const int clustersize = 4096;

		/// <summary>
		/// A single lock shared by all instances, so Save and Remove calls on any modules in the
		/// process run their transactions one at a time.
		/// </summary>
		[NonSerializedAttribute]
		private static readonly Object session;

		[NonSerializedAttribute]
		private ModuleIdentity identity;

		/// <summary>
		/// Nonzero while a save of this instance is running. It holds the key of the top-level Save
		/// call, and nested saves of bound modules are given the same key.
		/// </summary>
		[NonSerializedAttribute]
		private int saveKey;

		[NonSerializedAttribute]
		private bool disposed;

		/// <summary>
		/// A new module counts as modified until OnInitialized or OnSaved clears the flag.
		/// </summary>
		[NonSerializedAttribute]
		private bool modified = true;

		[NonSerializedAttribute]
		private string basePath;

		[NonSerializedAttribute]
		private DbCommandExecutor dbExecutor;

		[NonSerializedAttribute]
		private string dbFilePath;

		static FunctionModule () {
			session = new Object ();
		}
		#endregion

		#region instance management
		/// <summary>
		/// Protected, so instances come only through subclasses; they start with no identity and
		/// count as modified.
		/// </summary>
		protected FunctionModule () {
			this.identity = null;
			this.saveKey = 0;
			this.modified = true;
			this.disposed = false;
		}

		public void Dispose () {
			Dispose (true);
			GC.SuppressFinalize (this);
		}

		/// <summary>
		/// Runs its body once, and later calls do nothing. Afterwards every member that calls
		/// verifyInstance throws ObjectDisposedException.
		/// </summary>
		protected virtual void Dispose (bool disposing) {
			if (!disposed) {
				if (dbExecutor != null) {
					dbExecutor.Dispose ();
				}
				disposed = true;
				identity = null;
			}
		}

		/// <summary>
		/// Guard used by the inspectors, NotifyModification and Remove, and through
		/// validateInstance by Save and the property setters. It never creates an identity.
		/// </summary>
		private void verifyInstance () {
			if (disposed) {
				throw new ObjectDisposedException (this.ToString ());
			}
		}

		/// <summary>
		/// Unlike verifyInstance, this also gives a module that has no identity a new one from
		/// LibraryManager, keyed by its runtime type. Save, SetProperty and ResetProperty depend on
		/// that identity existing.
		/// </summary>
		private void validateInstance () {
			verifyInstance ();
			if (identity == null) {
				identity = LibraryManager.NewDataModule (this.GetType ());
			}
		}
		#endregion

		#region inspctors
		[XmlIgnore]
		public Guid ModuleId {
			get { return this.getModuleId (); }
		}

		/// <summary>
		/// Returns Guid.Empty while no identity has been assigned, instead of throwing.
		/// </summary>
		private Guid getModuleId () {
			verifyInstance ();
			ModuleIdentity temp = this.identity;
			if (temp == null) {
				return Guid.Empty;
			}
			return temp.ModuleInfo.ModuleId;
		}

		[XmlIgnore]
		public bool IsComposite {
			get { return this.getCompositeState (); }
		}

		private bool getCompositeState () {
			verifyInstance ();
			ModuleIdentity temp = this.identity;
			if (temp == null) {
				return false;
			}
			return (temp.ModuleInfo.Properties & ModuleProperties.Composite) != 0;
		}

		[XmlIgnore]
		public bool IsDelete {
			get { return this.getDeleteState (); }
		}

		private bool getDeleteState () {
			verifyInstance ();
			ModuleIdentity temp = this.identity;
			if (temp == null) {
				return false;
			}
			return (temp.ModuleInfo.Properties & ModuleProperties.Delete) != 0;
		}

		[XmlIgnore]
		public bool IsModified {
			get { return this.getModificationState (); }
		}

		private bool getModificationState () {
			verifyInstance ();
			return this.modified;
		}
		#endregion

		#region modifiers
		[XmlIgnore]
		ModuleIdentity IModuleLoadable.ModuleIdentity {
			set { this.setModuleIdentity (value); }
		}

		/// <summary>
		/// Only the first identity is taken, and later assignments are ignored. Taking it calls
		/// OnInitialized, which by default marks the module unmodified.
		/// </summary>
		private void setModuleIdentity (ModuleIdentity identity) {
			verifyInstance ();
			if (this.identity == null) {
				this.identity = identity;
				OnInitialized ();
			}
		}
		#endregion

		#region accessories
		private bool modificationControl {
			get { return this.getModificationControl (); }
		}

		/// <summary>
		/// A type without FunctionModuleAttribute behaves as if ModificationControl were true.
		/// </summary>
		private bool getModificationControl () {
			bool mc = true;

			FunctionModuleAttribute attr = (FunctionModuleAttribute) Attribute.GetCustomAttribute (this.GetType (), typeof (FunctionModuleAttribute));
			if (attr != null) {
				mc = attr.ModificationControl;
			}
			return mc;
		}

		private bool binarySerialization {
			get { return this.getBinarySerialization (); }
		}

		/// <summary>
		/// Checks the runtime type's own Serializable flag, which is not inherited. A subclass
		/// without [Serializable] is therefore saved as XML even though this base class is marked.
		/// </summary>
		private bool getBinarySerialization () {
			if ((this.GetType ().Attributes & TypeAttributes.Serializable) == 0) {
				return false;
			}
			return true;
		}
		#endregion

		#region virtual methods
		/// <summary>
		/// Overrides must call the base to keep the default of clearing the modified flag; the same
		/// holds for OnSaved.
		/// </summary>
		protected virtual void OnInitialized () {
			this.modified = false;
		}

		/// <summary>
		/// Called at the start of a save, before bindings are collected and the image is built.
		/// </summary>
		protected virtual void OnSave () {
		}

		protected virtual void OnSaved () {
			this.modified = false;
		}

		/// <summary>
		/// Called inside Remove's transaction, before the data module is removed and the instance
		/// is disposed.
		/// </summary>
		protected virtual void OnRemove () {
		}
		#endregion

		#region methods
		/// <summary>
		/// Subclasses call this after changing state, so that under modification control the next
		/// Save stores a new image.
		/// </summary>
		protected void NotifyModification () {
			verifyInstance ();
			this.modified = true;
		}

		/// <summary>
		/// Returns [file size, on-disk estimate] for this module's own file, or an empty list when
		/// there is no identity. When either path part is empty, both values are 0.
		/// </summary>
		public List<Int64> GetFileSize () {
			List<Int64> sizes = new List<Int64> ();
			Int64 filesize = 0;
			Int64 filesize_on_disk = 0;

			ModuleIdentity temp = this.identity;

			if (temp != null) {
				if (temp.Profile.BasePath != string.Empty && temp.ModuleInfo.RealFilePath != string.Empty) {
					FileInfo fileinfo = new FileInfo (temp.Profile.BasePath + Path.DirectorySeparatorChar + temp.ModuleInfo.RealFilePath);
					filesize = fileinfo.Length;
					// Example: a 100-byte or empty file counts as 4096 bytes on disk, and a
					// 10000-byte file counts as ceil(10000/4096) = 3 clusters, or 12288 bytes.
					if (fileinfo.Length <= clustersize) {
						filesize_on_disk += clustersize;
					} else {
						filesize_on_disk += (long) Math.Ceiling (fileinfo.Length / (double) clustersize) * clustersize;
					}
				}
				sizes.Add (filesize);
				sizes.Add (filesize_on_disk);
			}

			return sizes;
		}

		/// <summary>
		/// Returns default(DateTime), that is DateTime.MinValue, when there is no identity or
		/// either path part is empty.
		/// </summary>
		public DateTime GetLastWriteTime () {
			DateTime LastWriteTime = new DateTime ();

			ModuleIdentity temp = this.identity;

			if (temp != null && temp.Profile.BasePath != string.Empty && temp.ModuleInfo.RealFilePath != string.Empty) {
				FileInfo fileinfo = new FileInfo (temp.Profile.BasePath + Path.DirectorySeparatorChar + temp.ModuleInfo.RealFilePath);
				LastWriteTime = fileinfo.LastWriteTime;
			}

			return LastWriteTime;
		}

		/// <summary>
		/// Sums the files of every module reachable from this one through the dependencies table,
		/// breadth first, leaving out this module's own file. It returns [total bytes, total
		/// on-disk estimate]. Unlike GetFileSize it needs an identity. Visited ids are not tracked,
		/// so a child reachable through several parents is counted once per path.
		/// </summary>
		public List<Int64> GetChildrenFileSize () {
			List<Int64> sizes = new List<Int64> ();
			Int64 acc_filesize = 0;
			Int64 acc_filesize_on_disk = 0;

			// Kept in fields because the query helpers read dbExecutor and the size walk reads
			// basePath.
			basePath = identity.Profile.BasePath;
			dbFilePath = Path.Combine (basePath, dbFileName);
			// The executor is kept in dbExecutor; one left by an earlier call is released here, and
			// the last one by Dispose.
			if (dbExecutor != null) {
				dbExecutor.Dispose ();
			}
			dbExecutor = DbCommandExecutor.Open (dbFilePath);

			Queue<Guid> queue = new Queue<Guid> (); // for Breadth First Search
			List<Guid> children = GetDependentModules (identity.ModuleInfo.ModuleId);

			for (int cindex = 0; cindex < children.Count; cindex++) {
				queue.Enqueue (children[cindex]);
			}

			while (queue.Count > 0) {
				Guid search_item = queue.Dequeue ();
				// An id with no row in modules gives null and adds no size, but its own children
				// are still queued.
				ModuleInfo childInfo = GetModuleInfoByModuleId (search_item);
				List<Guid> grandchildren = GetDependentModules (search_item);

				if (childInfo != null && basePath != string.Empty && childInfo.RealFilePath != string.Empty) {
					FileInfo fileinfo = new FileInfo (basePath + Path.DirectorySeparatorChar + childInfo.RealFilePath);
					acc_filesize += fileinfo.Length;

					if (fileinfo.Length <= clustersize) {
						acc_filesize_on_disk += clustersize;
					} else {
						acc_filesize_on_disk += (long) Math.Ceiling (fileinfo.Length / (double) clustersize) * clustersize;
					}
				}

				for (int index = 0; index < grandchildren.Count; index++) {
					queue.Enqueue (grandchildren[index]);
				}
			}
			sizes.Add (acc_filesize);
			sizes.Add (acc_filesize_on_disk);

			return sizes;
		}

		private long GetChildrenFileSize (ModuleInfo moduleinfo) {
			Int64 AccFileSize = 0;
			List<Guid> children = GetDependentModules (moduleinfo.ModuleId);

			for (int i = 0; i < children.Count; i++) {

				ModuleInfo childInfo = GetModuleInfoByModuleId (children[i]);

				if (childInfo != null) {
					AccFileSize += GetChildrenFileSize (childInfo);
					if (basePath != string.Empty && childInfo.RealFilePath != string.Empty) {
						FileInfo file = new FileInfo (basePath + Path.DirectorySeparatorChar + childInfo.RealFilePath);
						AccFileSize += file.Length;
					}
				}
			}
			return AccFileSize;
		}

		/// <summary>
		/// Matches on the id in Guid.ToString()'s hyphenated form. Returns the first row as
		/// ModuleInfo, or null when no module has this id.
		/// </summary>
		private ModuleInfo GetModuleInfoByModuleId (Guid id) {
			using (DbDataReader reader = dbExecutor.ExecuteQuery (string.Format ("SELECT * FROM modules WHERE guid='{0}' LIMIT 1;", id.ToString ()))) {
				while (reader.Read ()) {
					return ReadModuleInfo (reader);
				}
				return null;
			}
		}

		private static ModuleInfo ReadModuleInfo (DbDataReader reader) {
			// Columns 0 and 1 are parsed as Guids, column 2 as property flags and column 4 as the
			// MD5 digest. Column 3, the stored path, is not read; null is passed in its place.
			return new ModuleInfo (new Guid (reader.GetString (0)), new Guid (reader.GetString (1)), (ModuleProperties) reader.GetInt32 (2), null, reader.GetString (4));
		}

		/// <summary>
		/// Returns the child id of every dependencies row whose parent is this id, in reader order,
		/// or an empty list when there are none.
		/// </summary>
		private List<Guid> GetDependentModules (Guid id) {
			List<Guid> dependencies = new List<Guid> ();

			using (DbDataReader reader = dbExecutor.ExecuteQuery (
					string.Format ("SELECT child FROM dependencies WHERE parent='{0}';",
						id.ToString ())
					)) {
				while (reader.Read ()) {
					dependencies.Add (new Guid (reader.GetString (0)));
				}
			}
			return dependencies;
		}

		/// <summary>
		/// Public entry point. It runs the whole save, bound modules included, in one
		/// LibraryManager transaction under the shared lock. On any failure it rolls back and
		/// rethrows.
		/// </summary>
		public void Save () {
			ITransaction ts;
			int saveKey;

			Monitor.Enter (FunctionModule.session);
			try {
				ts = LibraryManager.BeginTransaction ();
				try {
					// The hash code serves as the save key. A hash of 0 becomes -1, because a
					// saveKey of 0 means no save is running.
					saveKey = this.GetHashCode ();
					Save (saveKey != 0 ? saveKey : -1);
					ts.Commit ();
				} catch {
					ts.Rollback ();
					throw;
				}
			} finally {
				Monitor.Exit (FunctionModule.session);
			}
		}

		/// <summary>
		/// Claims this instance with an atomic compare-exchange of saveKey from 0. If the instance
		/// is already claimed, for example when bindings lead back to a module being saved,
		/// InProcessOperationException is thrown instead of saving again.
		/// </summary>
		private void Save (int saveKey) {
			validateInstance ();

			int fetchedSaveKey = Interlocked.CompareExchange (ref this.saveKey, saveKey, 0);
			if (fetchedSaveKey == 0) {
				try {
					OnSave ();
					ModuleBinding[] bindings = collectBindings ();
					if (bindings.Length > 0) {
						GuidCollection dependencies = new GuidCollection ();
						bool renewed = false;

						// Each bound module is saved before its binding's Renew is called. A true
						// result from any Renew makes this module count as changed.
						foreach (ModuleBinding binding in bindings) {
							if (binding.IsBound) {
								try {
									// A disposed bound module throws ObjectDisposedException,
									// which is swallowed so the loop goes on. A binding whose
									// module is not a FunctionModule aborts the whole save.
									if (binding.FunctionModule is FunctionModule) {
										FunctionModule module = (FunctionModule) binding.FunctionModule;
										module.Save (this.saveKey);
									} else {
										throw new NotSupportedException ("binding.FunctionModule is not FunctionModule");
									}
								} catch (ObjectDisposedException) { ; }
								if (binding.Renew ()) {
									renewed = true;
								}
							}
							// Dependencies come from every bindable binding, bound or not, and
							// GuidCollection drops repeated ids.
							if (binding.IsBindable) {
								dependencies.Add (binding.ModuleId);
							}
						}
						saveInternal (IsModified || renewed, dependencies);
					} else {
						saveInternal (IsModified, null);
					}
					OnSaved ();
				} finally {
					// Cleared even when the save fails, so a later Save of this instance is not
					// refused.
					this.saveKey = 0;
				}
			} else {
				throw new InProcessOperationException ();
			}
		}

		/// <summary>
		/// Builds the image and sets the BinarySerialization flag to match it. A new data module is
		/// stored only when needed: under modification control when modified is true, and otherwise
		/// when the image differs from the stored one. SystemExceptions are wrapped in
		/// FunctionModuleSerializationException.
		/// </summary>
		private void saveInternal (bool modified, GuidCollection dependencies) {
			ModuleIdentity identity = this.identity;
			Guid[] dependency = null;
			byte[] imagedata = null;

			// An empty dependency collection is passed on as null, the same as for a module
			// without bindings.
			if (dependencies != null && dependencies.Count > 0) {
				dependency = new Guid[dependencies.Count];
				dependencies.CopyTo (dependency);
			}
			try {
				if (binarySerialization) {
					imagedata = this.createModuleImageAsBinary ();
					setProperty (ModuleProperties.BinarySerialization);
				} else {
					imagedata = this.createModuleImageAsXml ();
					resetProperty (ModuleProperties.BinarySerialization);
				}

				// When nothing is stored, the current identity stays in place.
				ModuleIdentity newIdentity = identity;
				if (this.modificationControl) {
					if (modified) {
						// The new module is stored before the old one is removed, and both steps
						// run inside Save's transaction.
						newIdentity = LibraryManager.SaveDataModule (identity, dependency, imagedata);
						LibraryManager.RemoveDataModule (identity);
					}
				} else {
					if (!this.compareModuleImage (imagedata)) {
						newIdentity = LibraryManager.SaveDataModule (identity, dependency, imagedata);
						LibraryManager.RemoveDataModule (identity);
					}
				}

				this.identity = newIdentity;
				imagedata = null;
			} catch (SystemException e) {
				throw new FunctionModuleSerializationException (this.GetType ().ToString (), e);
			}
		}

		/// <summary>
		/// Serializes with XmlSerializer through a StreamWriter, which uses its default UTF-8
		/// encoding.
		/// </summary>
		private byte[] createModuleImageAsXml () {
			byte[] imagedata = null;
			IFunctionModule module = this;
			using (MemoryStream outstrm = new MemoryStream ()) {
				/* WORKAROUND for System.Text.EncoderFallbackException. */
				using (StreamWriter wrtr = new StreamWriter (outstrm)) {
					XmlSerializer xmlserializer = new XmlSerializer (module.GetType ());
					xmlserializer.Serialize (wrtr, module);
					wrtr.Flush ();
					// fill the shortage of the serialization result for decompression.
					outstrm.Capacity = (int) outstrm.Length;
					// Capacity must be trimmed inside the writer's using block, because disposing
					// the writer closes the MemoryStream and setting Capacity then throws. With
					// Capacity equal to Length, GetBuffer returns an array exactly as long as the
					// data.
					imagedata = outstrm.GetBuffer ();
				}
			}
			return imagedata;
		}

		/// <summary>
		/// Same trimming as the XML path, applied to the BinaryFormatter image. The NonSerialized
		/// fields are left out of it.
		/// </summary>
		private byte[] createModuleImageAsBinary () {
			byte[] imagedata = null;
			IFunctionModule module = this;
			using (MemoryStream outstr = new MemoryStream ()) {
				BinaryFormatter bfmt = new BinaryFormatter ();
				bfmt.Serialize (outstr, module);
				outstr.Flush ();
				// fill the shortage of the serialization result for decompression.
				outstr.Capacity = (int) outstr.Length;
				imagedata = outstr.GetBuffer ();
			}
			return imagedata;
		}

		/// <summary>
		/// Returns true when the new image matches the stored one. A matching MD5 hex digest
		/// against ModuleInfo.Md5Hash settles it at once.
		/// </summary>
		private bool compareModuleImage (byte[] targetImage) {
			if (targetImage == null) {
				return false;
			}

			string currentHash = identity.ModuleInfo.Md5Hash;
			if (currentHash != null) {
				string targetHash = Md5Checksum.HexDigest (targetImage);
				if (targetHash == currentHash) {
					return true; // the hash value is matched.
				}
			}

			// With no stored hash, or a different one, the stored image is loaded and compared
			// byte by byte. A FunctionLibraryException while loading counts as different, so the
			// module is stored again.
			bool equal = false;
			if (targetImage != null) {
				try {
					byte[] currentImage = LibraryManager.LoadDataModule (this.identity);
					if (targetImage.Length == currentImage.Length) {
						equal = true;
						// Lengths are compared first, so images of different sizes skip this loop;
						// the bytes are then checked from the last one down.
						for (int index = targetImage.Length - 1; index >= 0; index--) {
							if (targetImage[index] != currentImage[index]) {
								equal = false;
								break;
							}
						}
					}
				} catch (FunctionLibraryException) {
					;
				}
			}
			return equal;
		}

		/// <summary>
		/// Typed list that keeps each binding once, using List.Contains equality. Add returns the
		/// existing index for a repeat, and Insert and the indexer setter do nothing for a value
		/// already present.
		/// </summary>
		[Serializable]
		public class ModuleBindingCollection : CollectionBase {
			public ModuleBindingCollection () {
			}

			public virtual int Add (ModuleBinding binding) {
				int index = IndexOf (binding);
				if (index < 0) {
					index = List.Add (binding);
				}
				return index;
			}

			public virtual bool Contains (ModuleBinding binding) {
				return List.Contains (binding);
			}

			public virtual int IndexOf (ModuleBinding binding) {
				return List.IndexOf (binding);
			}

			public virtual void Insert (int index, ModuleBinding binding) {
				if (!this.Contains (binding)) {
					List.Insert (index, binding);
				}
			}

			public virtual void Remove (ModuleBinding binding) {
				if (Contains (binding)) {
					List.Remove (binding);
				}
			}

			public virtual ModuleBinding this[int index] {
				get { return (ModuleBinding) List[index]; }
				set {
					if (!Contains (value)) {
						List[index] = value;
					}
				}
			}

			public virtual void CopyTo (ModuleBinding[] bindings) {
				InnerList.CopyTo (bindings);
			}
		}

		/// <summary>
		/// Same duplicate rule for Guids, except that both AddRange overloads append without
		/// checking and can add repeats.
		/// </summary>
		[Serializable]
		public class GuidCollection : CollectionBase {
			public GuidCollection () {
			}

			public int Add (Guid guid) {
				int index = IndexOf (guid);
				if (index < 0) {
					index = List.Add (guid);
				}
				return index;
			}

			public void AddRange (GuidCollection guids) {
				InnerList.AddRange (guids);
			}

			public void AddRange (Guid[] guids) {
				InnerList.AddRange (guids);
			}

			public bool Contains (Guid guid) {
				return List.Contains (guid);
			}

			public int IndexOf (Guid guid) {
				return List.IndexOf (guid);
			}

			public void Insert (int index, Guid guid) {
				if (!Contains (guid)) {
					List.Insert (index, guid);
				}
			}

			public void Remove (Guid guid) {
				if (Contains (guid)) {
					List.Remove (guid);
				}
			}

			public Guid this[int index] {
				get { return (Guid) List[index]; }
				set {
					if (!Contains (value)) {
						List[index] = value;
					}
				}
			}

			public void CopyTo (Guid[] guids) {
				InnerList.CopyTo (guids);
			}
		}

		/// <summary>
		/// Reads every public instance field and property whose type is ModuleBinding, a subclass,
		/// or an array of either. It gathers the non-null bindings once each, in member order.
		/// </summary>
		private ModuleBinding[] collectBindings () {
			ModuleBindingCollection bindings = new ModuleBindingCollection ();
			ModuleBinding[] outs = null;

			MemberInfo[] candidates = this.GetType ().FindMembers (MemberTypes.Field | MemberTypes.Property, BindingFlags.Instance | BindingFlags.Public, new MemberFilter (filterMembers), typeof (ModuleBinding));
			Object item;
			foreach (MemberInfo mmbinfo in candidates) {
				item = null;
				if (mmbinfo is FieldInfo) {
					item = ((FieldInfo) mmbinfo).GetValue (this);
				} else if (mmbinfo is PropertyInfo) {
					item = ((PropertyInfo) mmbinfo).GetValue (this, null);
				}
				if (item != null) {
					// An array member adds each of its non-null elements, and a single member is
					// added as is.
					if (item.GetType ().IsArray) {
						foreach (ModuleBinding binding in (ModuleBinding[]) item) {
							if (binding != null) {
								bindings.Add (binding);
							}
						}
					} else {
						bindings.Add ((ModuleBinding) item);
					}
				}
			}

			outs = new ModuleBinding[bindings.Count];
			bindings.CopyTo (outs);
			return outs;
		}

		/// <summary>
		/// Matching rule for FindMembers: for arrays the element type is used, and it must equal or
		/// derive from the type passed as filter.
		/// </summary>
		private bool filterMembers (MemberInfo memberInfo, object filter) {
			Type type = null;
			Type candidate = (Type) filter;
			bool found = false;

			if (memberInfo is FieldInfo) {
				type = ((FieldInfo) memberInfo).FieldType;
			} else if (memberInfo is PropertyInfo) {
				type = ((PropertyInfo) memberInfo).PropertyType;
			}

			if (type != null) {
				if (type.IsArray) {
					type = type.GetElementType ();
				}
				if (type == candidate || type.IsSubclassOf (candidate)) {
					found = true;
				}
			}
			return found;
		}

		/// <summary>
		/// Removes the stored data module and disposes this instance in one transaction under the
		/// shared lock; a module with no identity is only disposed. Disposal happens before Commit,
		/// so after a failed commit and rollback the instance stays disposed.
		/// </summary>
		public void Remove () {
			verifyInstance ();
			ITransaction ts;
			Monitor.Enter (FunctionModule.session);
			try {
				ts = LibraryManager.BeginTransaction ();
				try {
					OnRemove ();
					ModuleIdentity temp = this.identity;
					if (temp != null) {
						LibraryManager.RemoveDataModule (temp);
					}
					this.Dispose ();
					ts.Commit ();
				} catch {
					ts.Rollback ();
					throw;
				}
			} finally {
				Monitor.Exit (FunctionModule.session);
			}
		}

		/// <summary>
		/// Bits outside UserDefinedFlags are masked off before anything is set. The call may first
		/// create an identity through validateInstance.
		/// </summary>
		public void SetProperty (ModuleProperties property) {
			validateInstance ();
			this.setProperty (validateProperty (property));
		}

		private void setProperty (ModuleProperties property) {
			// Changes the identity's flags in place without marking the module modified.
			this.identity.ModuleInfo.Properties |= property;
		}

		public void ResetProperty (ModuleProperties property) {
			validateInstance ();
			this.resetProperty (this.validateProperty (property));
		}

		private void resetProperty (ModuleProperties property) {
			this.identity.ModuleInfo.Properties &= ~property;
		}

		private ModuleProperties validateProperty (ModuleProperties property) {
			return property & ModuleProperties.UserDefinedFlags;
		}
		#endregion

		#region static methods
		/// <summary>
		/// Both factories only forward to LibraryManager.
		/// </summary>
		public static IFunctionModule CreateModuleInstance (Guid moduleId) {
			return LibraryManager.CreateModuleInstance (moduleId);
		}

		public static IFunctionModule CreateDefaultModuleInstance (Type classType) {
			return LibraryManager.CreateDefaultModuleInstance (classType);
		}
		#endregion
	}
}
