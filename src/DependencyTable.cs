/*
 * Keeps a two-way in-memory index of module dependencies, backed by an IdTable that is created in
 * the constructor and disposed in Dispose. Both hashtables are built lazily from the IdTable's
 * records on first access. Add and Remove change them first and then write the IdTable. Add,
 * Remove and the queries throw ObjectDisposedException once the instance is disposed.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace Agilent.B1500.Library {
	/// <summary>
	/// object dependency management class
	/// </summary>
	public class DependencyTable : IDisposable {
		private IdTable idtable;
		/// <summary>
		/// dependent maps a module to the ArrayList of ids it depends on. dependon maps an id to
		/// the ArrayList of modules that depend on it, kept sorted for BinarySearch. Both stay null
		/// until first use.
		/// </summary>
		private Hashtable dependent, dependon;

		private bool disposed;

		#region constructor
		public DependencyTable(string pageFile, PageOperator.Mode mode, PageOperator.Access access, PageOperator.Share share) {
			IdTable idtable = new IdTable(pageFile, mode, access, share);

			this.idtable = idtable;

			this.dependent = null;
			this.dependon = null;

			this.disposed = false;
		}
		#endregion

		#region destructor
		public void Dispose() {
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Only an explicit Dispose releases the IdTable. Either way, the instance is marked
		/// disposed and the tables are dropped.
		/// </summary>
		protected virtual void Dispose(bool disposing) {
			if (this.disposed == false) {
				if (disposing == true) {
					IdTable idt = this.idtable;
					if (idt != null) {
						idt.Dispose();
						this.idtable = null;
					}
				}
				this.disposed = true;

				this.idtable = null;

				this.dependent = null;
				this.dependon = null;
			}
		}
		#endregion

		private void verifyInstance() {
			if (disposed == true) {
				throw new ObjectDisposedException(ToString());
			}
		}

		private Hashtable dependentTable {
			get {
				this.initDependencyTable();	// if the table is not exist, create
				return this.dependent;
			}
		}

		private Hashtable dependonTable {
			get {
				this.initDependencyTable();	// if the table is not exist, create
				return this.dependon;
			}
		}

		/// <summary>
		/// Groups consecutive QueryAll records by SourceId and calls add once per group. Records of
		/// one source must be adjacent: a source that reappears later reaches add twice and throws
		/// ArgumentException. On any failure both fields go back to null, so the next access
		/// retries the load, and the exception is rethrown.
		/// </summary>
		private void initDependencyTable() {
			if (this.dependent == null && this.dependon == null) {
				IdTable idt = this.idtable;
				IdTable.IdSet[] set = idt.QueryAll();
				this.dependent = new Hashtable();
				this.dependon = new Hashtable();

				if (set != null) {
					try {
						Guid id = Guid.Empty;
						Guid rel = Guid.Empty;
						Guid prv = id;
						ArrayList arr = new ArrayList();

						foreach (IdTable.IdSet p in set) {
							id = p.SourceId;
							rel = p.RelationId;

							if (id == prv) {
								arr.Add(rel);
							} else {
								if (arr.Count > 0) {
									Guid[] rels = new Guid[arr.Count];
									arr.CopyTo(rels);
									this.add(prv, rels);
								}
								arr.Clear();
								arr.Add(rel);
								prv = id;
							}
						}

						if (arr.Count > 0) {
							Guid[] rels = new Guid[arr.Count];
							arr.CopyTo(rels);
							this.add(prv, rels);
						}
					} catch {
						this.dependent = null;
						this.dependon = null;
						throw;
					}
				}
			}
		}

		/// <summary>
		/// add new dependency table
		/// </summary>
		public void Add(Guid moduleId, Guid[] dependonIds) {
			this.verifyInstance();

			if (dependonIds != null && dependonIds.Length > 0) {
				// Sorts the caller's array in place. The stored list and the IdTable write both
				// receive this order.
				Array.Sort(dependonIds);
				this.add(moduleId, dependonIds);
				// The memory tables are updated first; if writing the id table fails, the memory
				// entries this call added are removed, so both stores agree. The modules that
				// already depend on this one keep their entry.
				try {
					this.addIdTable(moduleId, dependonIds);
				} catch {
					// removeDependonIds also removes the moduleId key from dependon, so that list
					// is saved first and restored afterwards.
					ArrayList dependentIdc = (ArrayList) this.dependonTable[moduleId];
					this.dependentTable.Remove(moduleId);
					this.removeDependonIds(moduleId, new ArrayList(dependonIds));
					if (dependentIdc != null) {
						this.dependonTable[moduleId] = dependentIdc;
					}
					throw;
				}
			} else {
				throw new ArgumentNullException();
			}
		}

		/// <summary>
		/// An existing entry for moduleId throws ArgumentException, so a second Add for the same
		/// module never merges into the first.
		/// </summary>
		private void add(Guid moduleId, Guid[] dependonIds) {
			Hashtable hashtable = this.dependentTable;
			ArrayList arraylist = (ArrayList) hashtable[moduleId];
			if (arraylist == null) {
				arraylist = new ArrayList(dependonIds);
				hashtable.Add(moduleId, arraylist);
				addDependonIds(moduleId, dependonIds);
			} else {
				throw new ArgumentException();
			}
		}

		private void addDependonIds(Guid moduleId, Guid[] dependonIds) {
			Hashtable hashtable = this.dependonTable;
			foreach (Guid id in dependonIds) {
				ArrayList arraylist = (ArrayList) hashtable[id];
				if (arraylist == null) {
					arraylist = new ArrayList();
					hashtable.Add(id, arraylist);
				}
				// BinarySearch returns the complement of the insertion point when the id is
				// absent. Inserting at ~pos keeps the list sorted, and a duplicate is skipped.
				int pos = arraylist.BinarySearch(moduleId);
				if (pos < 0) {
					arraylist.Insert(~pos, moduleId);
				}
			}
		}

		private void addIdTable(Guid moduleId, Guid[] dependonIds) {
			IdTable idt = this.idtable;
			idt.Copy(moduleId, dependonIds);
		}

		/// <summary>
		/// remove dependency table
		/// </summary>
		public void Remove(Guid moduleId) {
			this.verifyInstance();

			ArrayList removeIdc= this.remove(moduleId);
			// Removes moduleId's own records first, then the record in each dependent module that
			// points at moduleId.
			this.removeIdTable(moduleId);
			this.removeIdTable(moduleId, removeIdc);
		}

		/// <summary>
		/// return removed module dependency id
		/// </summary>
		private ArrayList remove(Guid moduleId) {
			// Unlinks moduleId from each id it depends on, then from the list of every module
			// depending on it, deleting lists left empty. Returns those dependents, or null.
			Hashtable hashtable = this.dependentTable;
			ArrayList dependonIdc= (ArrayList) hashtable[moduleId];
			if (dependonIdc != null) {
				hashtable.Remove(moduleId);
			}
			ArrayList removeIdc= removeDependonIds(moduleId, dependonIdc);
			if (removeIdc != null) {
				foreach (Guid id in removeIdc) {
					dependonIdc= (ArrayList) hashtable[id];
					int pos = dependonIdc.BinarySearch(moduleId);
					dependonIdc.RemoveAt(pos);
					if (dependonIdc.Count <= 0) {
						hashtable.Remove(id);
					}
				}
			}
			return removeIdc;
		}

		/// <summary>
		/// remove dependon ids
		/// </summary>
		/// <returns>return removed module dependency id</returns>
		private ArrayList removeDependonIds(Guid moduleId, ArrayList dependonIdc) {
			Hashtable hashtable = this.dependonTable;
			ArrayList arraylist = null;
			if (dependonIdc != null) {
				foreach (Guid id in dependonIdc) {
					arraylist = (ArrayList) hashtable[id];
					int pos = arraylist.BinarySearch(moduleId);
					arraylist.RemoveAt(pos);
					if (arraylist.Count <= 0) {
						hashtable.Remove(id);
					}
				}
			}
			// Detaches moduleId's own list of dependents and returns it, or null when it has none.
			arraylist = (ArrayList) hashtable[moduleId];
			if (arraylist != null) {
				hashtable.Remove(moduleId);
			}
			return arraylist;
		}

		private void removeIdTable(Guid moduleId) {
			IdTable idt = this.idtable;
			idt.Remove(moduleId);
		}

		private void removeIdTable(Guid moduleId, ArrayList dependentIdc) {
			if (dependentIdc != null) {
				IdTable idt = this.idtable;
				foreach (Guid id in dependentIdc) {
					idt.Remove(id, moduleId);
				}
			}
		}

		/// <summary>
		/// returns dependency id of module
		/// returns null if module is not exist
		/// </summary>
		public Guid[] QueryDependonIds(Guid moduleId) {
			this.verifyInstance();

			ArrayList arraylist = (ArrayList) this.dependentTable[moduleId];
			Guid[] ids = null;
			if (arraylist != null) {
				ids = new Guid[arraylist.Count];
				arraylist.CopyTo(ids);
			}
			return ids;
		}

		/// <summary>
		/// returns dependent id of module
		/// returns null if module is not exist.
		/// </summary>
		public Guid[] QueryDependentIds(Guid moduleId) {
			this.verifyInstance();

			ArrayList arraylist = (ArrayList) this.dependonTable[moduleId];
			Guid[] ids = null;
			if (arraylist != null) {
				ids = new Guid[arraylist.Count];
				arraylist.CopyTo(ids);
			}
			return ids;
		}

		public bool IsDependent(Guid moduleId) {
			this.verifyInstance();
			return this.dependentTable.ContainsKey(moduleId);
		}

		public bool IsDepended(Guid moduleId) {
			this.verifyInstance();
			return this.dependonTable.ContainsKey(moduleId);
		}
	}
}
