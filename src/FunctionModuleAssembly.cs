/*
 * Wraps a loaded assembly together with the list of its types carrying FunctionModuleAttribute,
 * which is collected once at construction. An assembly with no such type is rejected with
 * InvalidModuleAssemblyException, and a null assembly with ArgumentNullException. Later lookups
 * match a module by its Type or by the type's GUID and read the attribute on demand. They return
 * null or Guid.Empty when nothing matches.
 */
using System;
using System.Collections;
using System.Reflection;
using Agilent.B1500.Library.ServiceInterface;

namespace Agilent.B1500.Library {

	[Serializable]
	public class FunctionModuleAssembly {
		private Assembly assembly;
		private ModuleTypeCollection modules;

		/// <summary>
		/// Loads the file with Assembly.LoadFrom and then applies the same checks as the other
		/// constructor.
		/// </summary>
		public FunctionModuleAssembly (string assemblyFileFullName) :
			this (Assembly.LoadFrom (assemblyFileFullName)) { }

		public FunctionModuleAssembly (Assembly assembly) {
			if (assembly != null) {
				this.assembly = assembly;
				modules = CollectFunctionModules (assembly);
				if (modules.Count == 0) {
					throw new InvalidModuleAssemblyException ();
				}
			} else {
				throw new ArgumentNullException ();
			}
		}

		public Assembly Assembly {
			get { return assembly; }
		}

		public Type[] GetModuleTypes () {
			ModuleTypeCollection collection = modules;
			Type[] moduletypes = new Type[collection.Count];
			collection.CopyTo (moduletypes);
			return moduletypes;
		}

		/// <summary>
		/// Linear search in GetTypes order, so when several types share a GUID the first one wins.
		/// </summary>
		public Type GetModuleType (Guid moduleId) {
			ModuleTypeCollection collection = modules;
			Type retType = null;
			foreach (Type t in collection) {
				if (t.GUID == moduleId) {
					retType = t;
					break;
				}
			}
			return retType;
		}

		public Guid[] GetModuleIds () {
			ModuleTypeCollection collection = modules;
			Guid[] moduleids = new Guid[collection.Count];
			for (int i = 0; i < collection.Count; i++) {
				moduleids[i] = collection[i].GUID;
			}
			return moduleids;
		}

		public Guid GetModuleId (Type moduleType) {
			ModuleTypeCollection collection = modules;
			Guid moduleId = Guid.Empty;
			int index = collection.IndexOf (moduleType);
			if (index >= 0) {
				moduleId = collection[index].GUID;
			}
			return moduleId;
		}

		/// <summary>
		/// One entry per module type, in the same order as GetModuleTypes and GetModuleIds.
		/// </summary>
		public FunctionModuleAttribute[] GetModuleAttributes () {
			ModuleTypeCollection collection = modules;
			FunctionModuleAttribute[] attrs = new FunctionModuleAttribute[collection.Count];
			for (int i = 0; i < collection.Count; i++) {
				attrs[i] = (FunctionModuleAttribute) Attribute.GetCustomAttribute (collection[i], typeof (FunctionModuleAttribute));
			}
			return attrs;
		}

		public FunctionModuleAttribute GetModuleAttribute (Type moduleType) {
			ModuleTypeCollection collection = modules;
			FunctionModuleAttribute attr = null;
			int index = collection.IndexOf (moduleType);
			if (index >= 0) {
				attr = (FunctionModuleAttribute) Attribute.GetCustomAttribute (collection[index], typeof (FunctionModuleAttribute));
			}
			return attr;
		}

		public FunctionModuleAttribute GetModuleAttribute (Guid moduleId) {
			ModuleTypeCollection collection = modules;
			FunctionModuleAttribute attr = null;
			foreach (Type t in collection) {
				if (t.GUID == moduleId) {
					attr = (FunctionModuleAttribute) Attribute.GetCustomAttribute (t, typeof (FunctionModuleAttribute));
					break;
				}
			}
			return attr;
		}

		/// <summary>
		/// Attribute.IsDefined also looks at base classes, so a type that only inherits the
		/// attribute counts as a module.
		/// </summary>
		private static ModuleTypeCollection CollectFunctionModules (Assembly assembly) {
			ModuleTypeCollection modules = new ModuleTypeCollection ();

			Type[] types = assembly.GetTypes ();
			foreach (Type type in types) {
				if (Attribute.IsDefined (type, typeof (FunctionModuleAttribute))) {
					modules.Add (type);
				}
			}
			return modules;
		}

		/// <summary>
		/// Keeps each Type once. Insert and the indexer setter ignore values already present, and
		/// Add returns the existing index.
		/// </summary>
		[Serializable]
		private class ModuleTypeCollection : CollectionBase {
			public ModuleTypeCollection () {
			}

			public int Add (Type type) {
				int index = IndexOf (type);
				if (index < 0) {
					index = List.Add (type);
				}
				return index;
			}

			public bool Contains (Type type) {
				return List.Contains (type);
			}

			public int IndexOf (Type type) {
				return List.IndexOf (type);
			}

			public void Insert (int index, Type type) {
				if (!this.Contains (type)) {
					List.Insert (index, type);
				}
			}

			public void Remove (Type type) {
				if (Contains (type)) {
					List.Remove (type);
				}
			}

			public Type this[int index] {
				get { return (Type) List[index]; }
				set {
					if (!Contains (value)) {
						List[index] = value;
					}
				}
			}

			public void CopyTo (Array array) {
				InnerList.CopyTo (array);
			}
		}
	}
}
