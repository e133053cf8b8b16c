/*
 * Static entry point to the module library, with all of its state in one catalog field guarded by
 * one lock. Start brings up ProfileManager and builds a FunctionModuleCatalog of module types, and
 * Terminate tears both down. A module is created by walking the profile hierarchy for a ModuleInfo
 * that matches an ID or a class GUID, loading its image from that profile, deserializing it as XML
 * or binary, and attaching a ModuleIdentity. Data modules are created, saved under a fresh ID into
 * an elected profile, loaded and removed. Most operations fail with
 * FunctionLibraryConfigurationException until Start has succeeded.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

using Agilent.B1500.Library.ServiceInterface;

namespace Agilent.B1500.Library
{
	public class LibraryManager
	{
		// Fixed path names
		private const string libraryPathName = "lib";

		/// <summary>
		/// Null before Start succeeds and after Terminate; verifyInstance treats null as "not
		/// started".
		/// </summary>
		private static FunctionModuleCatalog moduleCatalog = null;

		/// <summary>
		/// One lock for every static operation here, including Start and Terminate.
		/// </summary>
		private static object syncOperation = new Object();

		private LibraryManager()
		{
		}

		#region Methods
		/// <summary>
		/// Use default reference path.
		/// </summary>
		static public void Start()
		{
            // The default base path is the "lib" folder beside the application's base folder, with
            // no alternate path and no common-update request.
            Start(libPath, null, false);
		}

		static public void Start(string basePath, string alternatePath, bool commonUpdateRequest)
		{
			lock (syncOperation)
			{
                // Profiles are started before the catalog, so a catalog failure must undo them.
                ProfileManager.Start(basePath, alternatePath, commonUpdateRequest);

				try
				{
					moduleCatalog = new FunctionModuleCatalog(basePath);
				}
				catch
				{
                    // Terminate takes the same lock again; the lock is reentrant on this thread,
                    // so this does not deadlock, and a failed Start leaves neither part running.
                    Terminate();
					throw;
				}
			}
		}

		static public void Terminate()
		{
			lock (syncOperation)
			{
                ProfileManager.Terminate();
				moduleCatalog = null;
			}
		}

        /// <summary>
        /// Starts with the given path, reads the profile hierarchy once, then always terminates,
        /// even on success; because the state is shared and static, calling this while the library
        /// is running stops it.
        /// </summary>
        static public void PerformShakedown(string basePath)
        {
            try
            {
                LibraryManager.Start(basePath, null, false);
                getProfiles();
            }
            finally
            {
                Terminate();
            }
        }

		static public void ScanCodeModules()
		{
			lock (syncOperation)
			{
				// Throws FunctionLibraryConfigurationException if Start has not run.
				verifyInstance();
				try
				{
					moduleCatalog.Update();
				}
				catch (SystemException e)
				{
					// Only SystemException is wrapped; other exceptions pass through unchanged.
					throw new FunctionLibraryException(e);
				}
			}
		}
		#endregion

		#region Subroutines
		private static void verifyInstance()
		{
			if (moduleCatalog == null)
			{
				throw new FunctionLibraryConfigurationException();
			}
		}

		private static string libPath
		{
			// Example: base folder ".../App/bin" gives top ".../App" and library ".../App/lib".
			get { return Path.Combine(topPath, libraryPathName); }
		}

		private static string topPath
		{
			get { return Path.GetDirectoryName(binPath); }
		}

		private static string binPath
		{
			// Appending a separator first makes GetDirectoryName return the base folder itself,
			// whether or not BaseDirectory already ends in one.
			get { return Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory + Path.DirectorySeparatorChar); }
		}
		#endregion

		#region Transaction
		static public ITransaction BeginTransaction()
		{
            return ProfileManager.BeginTransaction();
		}
		#endregion

		#region Requirements
		/// <summary>
		/// Get instance for fully Module.
		/// </summary>
		/// <param name="moduleId">ModuleID of getting object</param>
		/// <returns>FunctionModule</returns>
		internal static IFunctionModule CreateModuleInstance(Guid moduleId)
		{
			IFunctionModule module = null;
			lock (syncOperation)
			{
				verifyInstance();

				try
				{
					// Profiles are searched in hierarchy order, and the first one that knows the
					// module ID wins.
					foreach (Profile prof in getProfiles())
					{
						ModuleInfo info = prof.Query(moduleId);
						if (info != null)
						{
							// If a profile knows the ID but the catalog has no type for its
							// RelationId, the search ends with ModuleNotFoundException rather than
							// trying later profiles.
							Type type = moduleCatalog.GetModuleType(info.RelationId);
							if (type != null)
							{
								module = createModuleInstance(info, prof, type);
								break;
							}
							else
							{
								throw new ModuleNotFoundException();
							}
						}
					}
					if (module == null)
					{
						throw new ModuleNotFoundException();
					}
				}
				catch (FunctionLibraryException)
				{
					// Keeps library exceptions as they are, so the SystemException handler below
					// does not wrap them a second time.
					throw;
				}
				catch (SystemException e)
				{
					throw new FunctionLibraryException(e);
				}
			}
			return module;
		}

		/// <summary>
		/// Get instance for default Module.
		/// </summary>
		/// <param name="classType">Type of getting object</param>
		/// <returns>FunctionModule</returns>
		internal static IFunctionModule CreateDefaultModuleInstance(Type classType)
		{
			IFunctionModule module = null;
			lock (syncOperation)
			{
				verifyInstance();

				if (classType != null)
				{
					try
					{
						foreach (Profile prof in getProfiles())
						{
							// Matches on the class GUID as relation ID, uses only the first entry
							// of the first profile that has any, and deserializes with the
							// caller's type rather than a catalog lookup.
							ModuleInfo[] infoList = prof.QueryByRelationId(classType.GUID);
							if (infoList.Length > 0)
							{
								module = createModuleInstance(infoList[0], prof, classType);
								break;
							}
						}
						if (module == null)
						{
							throw new ModuleNotFoundException();
						}
					}
					catch (FunctionLibraryException)
					{
						throw;
					}
					catch (SystemException e)
					{
						throw new FunctionLibraryException(e);
					}
				}
				else
				{
					throw new ArgumentNullException();
				}
			}
			return module;
		}

		
		/// <summary>
		///  generate IFunctionModule enumerator
		/// </summary>
		public static IEnumerable<IFunctionModule> EnumerateModuleInstances(Type classType)
		{
			// As an iterator, this body runs only when enumeration starts, so the null check fires
			// at the first MoveNext, and the lock is held until enumeration ends or is disposed.
			lock (syncOperation)
			{
				if (classType == null)
				{
					throw new ArgumentNullException();
				}

				Profile prof = null;
				ModuleInfo[] infoList = null;
				// Stops at the first profile with matches; if none has any, prof and infoList keep
				// the last profile's empty result, and nothing is yielded.
				foreach (Profile p in getProfiles())
				{
					try
					{
						prof = p;
						infoList = p.QueryByRelationId(classType.GUID);
						if (infoList.Length > 0)
						{
							break;
						}
					}
					catch (FunctionLibraryException)
					{
						throw;
					}
					catch (SystemException e)
					{
						throw new FunctionLibraryException(e);
					}
				}

				// instantiate from MODULEINFO list
				foreach (ModuleInfo info in infoList)
				{
					IFunctionModule module = null;
					try
					{
						// A module that fails to deserialize is skipped, so fewer modules may be
						// yielded than infoList holds.
						module = createModuleInstance(info, prof, classType);
					}
					catch (Exception)
					{
						// Don't throw exception to traverse all instances.
						continue;
					}
					yield return module;
				}
			}
		}


		private static IFunctionModule createModuleInstance(ModuleInfo info, Profile prof, Type type)
		{
			IFunctionModule module = null;
			try
			{
				// The Binary property flag picks the deserializer; any SystemException is rethrown
				// with the module's file path.
				byte[] image = prof.Load(info);
				if ((info.Properties & ModuleProperties.Binary) != 0)
				{
					module = createModuleInstance(image);
				}
				else
				{
					module = createModuleInstance(image, type);
				}
				completeModuleInstance(module, info, prof);
			}
			catch (SystemException ex)
			{
				throw new FunctionModuleDeserializationException(info.FilePath, ex);
			}
			return module;
		}

		private static IFunctionModule createModuleInstance(byte[] xmlImage, Type type)
		{
			IFunctionModule module = null;
			using (MemoryStream ms = new MemoryStream(xmlImage))
			{
				System.Xml.XmlTextReader r = new System.Xml.XmlTextReader(ms);
				// With no resolver, external references in the XML are not fetched.
				r.XmlResolver = null;

				try
				{
					XmlSerializer serializer = new XmlSerializer(type);
					module = (IFunctionModule)serializer.Deserialize(r);
				}
				finally
				{
					r.Close();
				}
			}
			return module;
		}

		private static IFunctionModule createModuleInstance(byte[] binImage)
		{
			IFunctionModule module = null;
			using (MemoryStream ms = new MemoryStream(binImage))
			{
				BinaryFormatter f = new BinaryFormatter();
				// The binary formatter rebuilds whatever type the stream records; a non-module
				// type fails the cast with InvalidCastException, which the caller wraps.
				module = (IFunctionModule)f.Deserialize(ms);
			}
			return module;
		}

		private static void completeModuleInstance(IFunctionModule module, ModuleInfo info, Profile prof)
		{
			// Only IModuleLoadable modules receive their identity; others are returned without
			// one.
			if (module is IModuleLoadable)
			{
				IModuleLoadable loadable = (IModuleLoadable)module;
				ModuleIdentity identity = new ModuleIdentity(info, prof);
				loadable.ModuleIdentity = identity;
			}
		}
		#endregion

		#region Data module
		internal static ModuleIdentity NewDataModule(Type classType)
		{
			ModuleIdentity identity = null;

			lock (syncOperation)
			{
				verifyInstance();

				if (classType != null)
				{
					try
					{
						FunctionModuleAssembly assy = moduleCatalog.GetFunctionModuleAssembly(classType);
						// The attribute comes from the catalog's assembly for this class, and a
						// missing or invalid one raises InvalidFunctionModuleException.
						FunctionModuleAttribute attr = assy.GetModuleAttribute(classType);
						//モジュール属性規則を満たすかの検証
						if ((attr != null) && attr.IsValid)
						{
							// Guid.Empty is a placeholder ID that SaveDataModule replaces on first
							// save; properties None means the XML file path is used.
							ModuleInfo info = new ModuleInfo(Guid.Empty, classType.GUID, ModuleProperties.None);
							// The target profile comes from the attribute's default data profile
							// category.
							Profile prof = getProfile(attr.DefaultDataProfileCategory);
							identity = new ModuleIdentity(info, prof);
						}
						else
						{
							throw new InvalidFunctionModuleException();
						}
					}
					catch (FunctionLibraryException)
					{
						throw;
					}
					catch (SystemException e)
					{
						throw new FunctionLibraryException(e);
					}
				}
				else
				{
					throw new ArgumentNullException();
				}
			}
			return identity;
		}

		internal static ModuleIdentity SaveDataModule(ModuleIdentity identity, Guid[] dependonIds, byte[] image)
		{
			ModuleInfo info;
			Profile prof;

			lock (syncOperation)
			{
				verifyInstance();

				if (identity == null)
				{
					throw new ArgumentNullException();
				}
				if (image == null)
				{
					throw new ArgumentNullException();
				}

				info = identity.ModuleInfo;
				// Every save gets a new ModuleInfo with a fresh GUID and the same relation and
				// properties, dropping any stored path or hash, so FilePath is recomputed and the
				// old ID's file is not overwritten; callers must keep the returned identity.
				info = updateModuleInfo(info);	// renew module ID

				try
				{
					// The profile may differ from the identity's own; see electProfile.
					prof = electProfile(identity.Profile);
					prof.Save(info, dependonIds, image);
					identity = new ModuleIdentity(info, prof);
				}
				catch (FunctionLibraryException fe)
				{
					// Both kinds of failure become FunctionModuleSerializationException carrying
					// the new file path.
					throw new FunctionModuleSerializationException(info.FilePath, fe);
				}
				catch (SystemException e)
				{
					throw new FunctionModuleSerializationException(info.FilePath, e);
				}
			}

			return identity;
		}

		// Subroutine
		private static ModuleInfo updateModuleInfo(ModuleInfo info)
		{
			// Create new module ID
			info = new ModuleInfo(Guid.NewGuid(), info.RelationId, info.Properties);

			return info;
		}
		
		internal static byte[] LoadDataModule(ModuleIdentity identity)
		{
			byte[] image = null;

			lock (syncOperation)
			{
				verifyInstance();

				if (identity != null)
				{
					ModuleInfo info = identity.ModuleInfo;
					Profile prof = identity.Profile;
					try
					{
						// Loads from the identity's own profile; no profile election happens on
						// load.
						image = prof.Load(info);
					}
					catch (SystemException e)
					{
						throw new FunctionModuleDeserializationException(info.FilePath, e);
					}
				}
				else
				{
					throw new ArgumentNullException();
				}
			}
			return image;
		}

		internal static void RemoveDataModule(ModuleIdentity identity)
		{
			lock (syncOperation)
			{
				verifyInstance();
				if (identity != null)
				{
					try
					{
						ModuleInfo info = identity.ModuleInfo;
						Profile prof = identity.Profile;
						// Removal is by module ID within the identity's profile only.
						prof.Remove(info.ModuleId);
					}
					catch (SystemException e)
					{
						throw new FunctionLibraryException(e);
					}
				}
				else
				{
					throw new ArgumentNullException();
				}
			}
		}
		#endregion

		#region Subroutines
		private static Profile electProfile(Profile prof)
		{
			// The machine profile is kept as is. Otherwise, with CommonUpdate the common profile
			// is used; without it, a common target becomes the private one, and a private target
			// stays. This throws ProfileNotFoundException if the machine profile is absent.
			if (prof != getProfile(new MachineProfile()))
			{
                if (ProfileManager.CommonUpdate)
				{
					prof = getProfile(new CommonProfile());
				}
				else if (prof == getProfile(new CommonProfile()))
				{
					prof = getProfile(new PrivateProfile());
				}
			}
			return prof;
		}

		private static Profile getProfile(ProfileCategory category)
		{
			Profile prof = null;
			if (category is PrivateProfile)
			{
                // Only the first private profile is ever used.
                Profile[] profs = ProfileManager.PrivateProfiles;
				if ((profs != null) && (profs.Length > 0))
				{
					prof = profs[0];
				}
			}
			else if (category is CommonProfile)
			{
                prof = ProfileManager.CommonProfile;
			}
			else if (category is MachineProfile)
			{
                prof = ProfileManager.MachineProfile;
			}
			// An unknown category, or a profile that is absent, gives ProfileNotFoundException, so
			// callers never get null.
			if (prof == null)
			{
				throw new ProfileNotFoundException();
			}

			return prof;
		}

		private static Profile[] getProfiles()
		{
            // The hierarchy order is the search priority used by every lookup above.
            return ProfileManager.GetProfileHierarchy().ToArray();
		}
		#endregion

	}
}
