/*
 * Keeps a catalog file of module assemblies in a rooted base directory. The catalog is read at
 * construction and rebuilt from the application's base directory when it is missing or fails to
 * parse. Type lookups load assemblies from the application directory and cache one
 * FunctionModuleAssembly per file path, so each file is wrapped only once per catalog.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml.Serialization;
using Agilent.B1500.Library.ServiceInterface;

namespace Agilent.B1500.Library {
	public class FunctionModuleCatalog {
		private const string moduleCatalogName = "fml.lst";

		private string basePath;
		private string moduleCatalogFile;
		private FunctionModuleList modules;
		private Hashtable cache;

		/// <summary>
		/// Creates the directory if needed. A relative path throws ArgumentException, and a null or
		/// empty one throws ArgumentNullException.
		/// </summary>
		public FunctionModuleCatalog (string basePath) {
			if (basePath != null && basePath.Length > 0) {
				if (Path.IsPathRooted (basePath)) {
					Directory.CreateDirectory (basePath);
					this.basePath = basePath;
					moduleCatalogFile = Path.Combine (basePath, moduleCatalogName);
					modules = new FunctionModuleList();
					initModuleList(modules, moduleCatalogFile);
				} else {
					throw new ArgumentException ();
				}
			} else {
				throw new ArgumentNullException ();
			}
			cache = new Hashtable ();
		}

		private static string binPath {
			get { return Path.GetDirectoryName (AppDomain.CurrentDomain.BaseDirectory + Path.DirectorySeparatorChar); }
		}

		/// <summary>
		/// Returns null when the catalog lists no assembly for the id. The first lookup of a file
		/// loads it, and later lookups reuse the cached wrapper.
		/// </summary>
		public Type GetModuleType (Guid classId) {
			string filename = modules.GetAssemblyFileName (classId);
			if (filename == null) {
				return null;
			}
			string binaryfile = Path.Combine (binPath, filename);
			if (!cache.Contains (binaryfile)) {
				cache[binaryfile] = new FunctionModuleAssembly (binaryfile);
			}
			return ((FunctionModuleAssembly) cache[binaryfile]).GetModuleType (classId);
		}

		/// <summary>
		/// Cached by the assembly's Location rather than by a catalog file name.
		/// </summary>
		public FunctionModuleAssembly GetFunctionModuleAssembly (Type type) {
			string filename = type.Assembly.Location;
			if (!cache.Contains (filename)) {
				cache[filename] = new FunctionModuleAssembly (type.Assembly);
			}
			return (FunctionModuleAssembly) cache[filename];
		}

		/// <summary>
		/// Callers get the result of Clone instead of the catalog's own list.
		/// </summary>
		public FunctionModuleList GetModuleList () {
			return (FunctionModuleList) this.modules.Clone ();
		}

		public void Update () {
			UpdateList (modules, moduleCatalogFile);
		}

		private static void initModuleList (FunctionModuleList modules, string catalogfile) {
			if (File.Exists (catalogfile)) {
				try {
					using (StreamReader rdr = new StreamReader (catalogfile)) {
						modules.Read (rdr);
					}
				} catch (Exception e) when (e is ArgumentException || e is FormatException) {
					// A catalog that fails with ArgumentException or FormatException is deleted
					// and rebuilt; other errors propagate.
					File.Delete (catalogfile);
					UpdateList (modules, catalogfile);
				}
			} else {
				UpdateList (modules, catalogfile);
			}
		}

		/// <summary>
		/// Rebuilds the list from the application directory and writes the catalog file again from
		/// scratch.
		/// </summary>
		private static void UpdateList(FunctionModuleList modules, string catalogfile) {
			if (File.Exists(catalogfile)) {
				File.Delete (catalogfile);
			}
			modules.Update(binPath);

			using (StreamWriter wrtr = new StreamWriter(catalogfile)) {
				modules.Write(wrtr);
			}
		}
	}
}
