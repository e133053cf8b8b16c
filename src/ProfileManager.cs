using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.InteropServices;
using Agilent.B1500.Library.ServiceInterface;

namespace Agilent.B1500.Library
{
	/// <summary>
	/// Manages profile objects and obeys the following hierarchy:
	/// machine profile, common profile and private profile(s)
	/// </summary>
	public partial class ProfileManager
	{
		// Accesses to the fields of profile manager are protected by lock
		private static ProfilesStor baseStor = null;
		private static ProfilesStor alternateStor = null;
		private static bool commonUpdate = false;
        private static Profile machineProfile = null;
        private static Profile commonProfile = null;
		private static ArrayList privateProfiles = new ArrayList();
        private static object syncOperation = new object();
		private static List<Profile> profilesPrivateDependingOn = new List<Profile>();
	}

// IMPLEMENTATION
partial class ProfileManager
{
	// PREVENTED FROM CONSTRUCTING
	private ProfileManager() { }

	/// <summary> Starts profile manager. Opens all the profiles that are managed by the manager.
	/// </summary>
	public static void Start(string basePath, string alternatePath, bool commonUpdateRequest)
	{
		// Both stores are built before the lock is taken, so a second Start call that throws
		// disposes the stores it constructed.
		ProfilesStor stor = new ProfilesStor(basePath);
		// With no alternate path the same store serves both roles; Terminate then disposes that
		// one object twice, once through each field.
		ProfilesStor alternate = alternatePath != null ? new ProfilesStor(alternatePath) : stor;

		lock(syncOperation) {
			// Only one start is allowed until Terminate clears baseStor; a second call throws
			// InvalidOperationException.
			if(baseStor == null) {
				baseStor = stor;
				alternateStor = alternate;
				commonUpdate = commonUpdateRequest;
                // A partial start is rolled back through Terminate, which leaves baseStor null
                // again so Start can be retried after the rethrow.
                try {
                    if (commonUpdateRequest) {
                        startProfilesForCommonUpdate();
                    }
                    else {
                        startProfiles();
                    }
				}
                catch {
					Terminate();
					throw;
				}
			}
			else {
				stor.Dispose();
				alternate.Dispose();
				throw new InvalidOperationException();
			}
		}
	}

	/// <summary>
	/// Private profiles are not opened here; they come later through CreatePrivateProfile or
	/// LoadPrivateProfile.
	/// </summary>
	private static void startProfiles()
	{
		startMachineProfile();
        // The dependency list must hold the machine profile before any private profile is created
        // or loaded against it.
        profilesPrivateDependingOn.Clear();
        profilesPrivateDependingOn.Add(MachineProfile);

        startCommonProfile();
	}

    /// <summary>
    /// In common update mode the common profile is opened for writing, and every private profile is
    /// opened read-only with the machine and common profiles as its dependencies.
    /// </summary>
    private static void startProfilesForCommonUpdate() {
        startMachineProfile();
        startCommonProfileToUpdate();
        // This runs after the common profile is opened, because CommonProfile must not be null
        // when it is added as a dependency.
        profilesPrivateDependingOn.Clear();
        profilesPrivateDependingOn.Add(MachineProfile);
        profilesPrivateDependingOn.Add(CommonProfile);

        foreach(Guid id in getPrivateProfileIds()) {
            Profile profile = loadPrivateProfileToRead(id);
            privateProfiles.Add(profile);
        }
    }

    private static void startMachineProfile() {
		if(machineProfile == null) {
            Guid[] ids = getMachineProfileIds();
            Guid id;
            // With no stored machine profile, one is created, its id is taken, and it is disposed
            // at once; it is then reopened through loadMachineProfile.
            if (ids.Length == 0) {
                using (Profile profile = createMachineProfile()) {
                    id = baseStor.GetProfileId( profile );
                }
            }
            else {
                // If several machine profiles exist, only the first id returned by the store is
                // used.
                id = ids[0];
            }
			machineProfile = loadMachineProfile(id);
		}
	}

	private static void startCommonProfile()
	{
		if(commonProfile == null) {
            Guid[] ids = getCommonProfileIds();
            Guid id;
            // The common profile lives in the alternate store, while the machine profile lives in
            // the base store.
            if (ids.Length == 0) {
                using (Profile profile = createCommonProfile()) {
                    id = alternateStor.GetProfileId( profile );
                }
            }
            else {
                id = ids[0];
            }
            commonProfile = loadCommonProfile(id);
		}
	}

    private static void startCommonProfileToUpdate() {
        if (commonProfile == null) {
            Guid[] ids = getCommonProfileIds();
            Guid id;
            if (ids.Length == 0) {
                using (Profile profile = createCommonProfile()) {
                    id = alternateStor.GetProfileId(profile);
                }
            }
            else {
                id = ids[0];
            }
            // This differs from startCommonProfile only in opening the profile read-write with
            // ignoreRemoval false.
            commonProfile = loadCommonProfileToUpdate(id);
        }
    }

    /// <summary>
    /// Transactioning and saving the transaction data to an alternate profile must be executed within the scope of basePath; 
    /// for it opens the same profile in the alternate profile during saving 
    /// after calling ITransaction.Close|Dispose in the scope of basePath.
    /// </summary>
    internal static ITransaction BeginTransaction() {
        // Before Start or after Terminate, a NullTransaction is returned instead of throwing.
        return baseStor != null ? baseStor.BeginTransaction() : new NullTransaction();
    }

	/// <summary> Terminates profile manager. Free all the profiles that are managed by the manager.
	/// </summary>
	public static void Terminate()
	{
		// Profiles are disposed before their stores, since the profiles were opened from those
		// stores.
		lock(syncOperation) {
			terminateProfiles();
			if(baseStor != null) {
				baseStor.Dispose();
				baseStor = null;
			}
			if(alternateStor != null) {
				alternateStor.Dispose();
				alternateStor = null;
			}
		}
	}

	private static void terminateProfiles()
	{
        // Private profiles are disposed first because they were opened with the common and machine
        // profiles as dependencies.
        foreach(Profile profile in privateProfiles) {
            profile.Dispose();
        }
        privateProfiles.Clear();

		if(commonProfile != null) {
			commonProfile.Dispose();
            commonProfile = null;
		}
		if(machineProfile != null) {
            machineProfile.Dispose();
            machineProfile = null;
		}
	}

	/// <summary>
	/// Every public accessor calls this inside the lock, so use before Start or after Terminate
	/// raises FunctionLibraryConfigurationException.
	/// </summary>
	private static void verifyInstance()
	{
		if(baseStor == null) {
			throw new FunctionLibraryConfigurationException();
		}
	}

	// protect data members through these properties which need to be read locked at client site.
	public static string BasePath
	{
		get {
			string path;
			lock(syncOperation) {
				verifyInstance();
				path = baseStor.BasePath;
			}
			return path;
		}
	}

	public static string AlternatePath
	{
		get {
			string path;
			lock(syncOperation) {
				verifyInstance();
				path = alternateStor.BasePath;
			}
			return path;
		}
	}

	public static bool CommonUpdate
	{
		get {
			bool update;
			lock(syncOperation) {
				verifyInstance();
				update = commonUpdate;
			}
			return update;
		}
	}

	internal static Profile[] PrivateProfiles
	{
		get {
			Profile[] profiles;
			lock(syncOperation) {
				verifyInstance();
				// A copy is returned so that callers can enumerate it after the lock is released.
				profiles = new Profile[privateProfiles.Count];
				privateProfiles.CopyTo(profiles);
			}
			return profiles;
		}
	}

    internal static Profile CommonProfile {
		get {
			Profile commPrf;
			lock(syncOperation) {
				verifyInstance();
				commPrf = commonProfile;
			}
			return commPrf;
		}
	}

    internal static Profile MachineProfile {
		get {
			Profile machPrf;
			lock(syncOperation) {
				verifyInstance();
				machPrf = machineProfile;
			}
			return machPrf;
		}
	}

    /// <summary> Gets the profile hierachy. In common update mode it holds the machine profile and the common profile;
    /// otherwise private profiles come first, followed by the profiles they depend on.
    /// </summary>
    public static List<Profile> GetProfileHierarchy() {
        List<Profile> hierarchy = new List<Profile>();
        // Each property takes the lock separately, so the list is not one atomic snapshot;
        // privateProfiles and the dependency list below are copied under the lock.
        if (CommonUpdate) {
            hierarchy.Add(MachineProfile);
            hierarchy.Add(CommonProfile);
            return hierarchy;
        }
        // Private profiles come first, so the list runs from the most specific profile to the most
        // general.
        lock(syncOperation) {
            hierarchy.AddRange((Profile[])privateProfiles.ToArray(typeof(Profile)));
            hierarchy.AddRange(profilesPrivateDependingOn);
        }
        return hierarchy;
    }

    /// <summary>
    /// Creates a profile for private in the alternate profile directory.
    /// </summary>
    /// <returns> Guid of the created private profile if succeeded </returns>
    /// <exception cref="ProfileLoadException"> if loading the profile fails. </exception>
    /// <exception cref="FunctionLibraryConfigurationException"> if are not in a valid status. </exception>
    public static Guid CreatePrivateProfile(PrivateProfileType type) {
        Guid id = Guid.Empty;

        lock(syncOperation) {
            verifyInstance();
            try {
                // The shared dependency list is replaced on each create, so later loads use
                // whatever set was stored last.
                profilesPrivateDependingOn.Clear();
                switch (type) {
                    case PrivateProfileType.CommonShared:   // Depending on also common profile
                        profilesPrivateDependingOn.Add(MachineProfile);
                        profilesPrivateDependingOn.Add(CommonProfile);
                        break;
                    case PrivateProfileType.SelfContained:  // Depending on machine profile only
                        profilesPrivateDependingOn.Add(MachineProfile);
                        break;
                    default:
                        throw new InvalidOperationException();
                }
                Profile profile = createPrivateProfile();
                privateProfiles.Add(profile);
                id = alternateStor.GetProfileId(profile);
            }
            catch(SystemException e) {
                // Only SystemException is wrapped; any other exception, including
                // InvalidOperationException for an unknown type, passes through unchanged.
                throw new ProfileLoadException(e);
            }
        }
        return id;
    }

    /// <summary> Gets a path where the common profile read in/written out, returns null if not created. </summary>
    /// <returns> returns a path if exists, null if not created </returns>
    public static string GetCommonProfilePath() {
        Guid[] ids = alternateStor != null ? getCommonProfileIds() : new Guid[0];
        if (ids.Length == 0) {
            return null;
        }
        // A throwaway CommonProfile instance is made only to get its ProfileType. This method
        // reads alternateStor without verifyInstance or the lock, and gives null before Start.
        return alternateStor != null ? alternateStor.GetProfilePath(new CommonProfile().ProfileType, ids[0]) : null;
    }

    /// <summary> Gets a path where the private profile read in/written out, returns null if not created. </summary>
    /// <returns> returns a path if exists, null if not created </returns>
    public static string GetPrivateProfilePath(Guid id) {
        return alternateStor != null ? alternateStor.GetProfilePath(new PrivateProfile().ProfileType, id) : null;
    }

    #region Private routines to create profiles

    private static Profile createPrivateProfile() {
        return createProfile( alternateStor, new PrivateProfile(), profilesPrivateDependingOn.ToArray(), false );
    }

	private static Profile createCommonProfile()
	{
        // Passing ignoreRemoval true means the common profile is created with different removal
        // handling from the other two profiles.
        return createProfile(alternateStor, new CommonProfile(), null, true);
	}

	private static Profile createMachineProfile()
	{
        return createProfile(baseStor, new MachineProfile(), null, false);
	}

    private static Profile createProfile( ProfilesStor stor, ProfileCategory category, Profile[] dependonProfiles, bool ignoreRemoval ) {
        return stor.CreateProfile( category.ProfileType, dependonProfiles, ignoreRemoval );
    }

    #endregion

    /// <summary>
    /// Loads a profile for private and the managers manage the profile after loaded.
    /// </summary>
    /// <returns> Guid of the loaded profile if succeeded </returns>
    /// <exception cref="ProfileLoadException"> if loading the profile fails. </exception>
    /// <exception cref="FunctionLibraryConfigurationException"> if are not in a valid status. </exception>
    public static Guid LoadPrivateProfile(Guid profileId) {
        Guid id = Guid.Empty;
		
        lock(syncOperation) {
            verifyInstance();
            try {
                // A loaded private profile always depends on both the machine and the common
                // profile, unlike the SelfContained choice in CreatePrivateProfile.
                profilesPrivateDependingOn.Clear();
                profilesPrivateDependingOn.Add(MachineProfile);
                profilesPrivateDependingOn.Add(CommonProfile);
                Profile profile = loadPrivateProfile(profileId);
                if (profile != null) {
                    privateProfiles.Add(profile);
                    id = alternateStor.GetProfileId(profile);
                } else {
                    throw new ProfileNotFoundException();
                }
            }
            catch (FunctionLibraryException) {
                throw;
            }
            catch (SystemException e) {
                throw new ProfileLoadException(e);
            }
            
        }
        return id;
    }
    #region Private routines to load profiles

    private static Profile loadPrivateProfile(Guid profileId) {
        return loadProfile( alternateStor, new PrivateProfile(), profileId, Profile.Access.ReadWrite, profilesPrivateDependingOn.ToArray(), false );
    }

    private static Profile loadPrivateProfileToRead(Guid profileId) {
        return loadProfile(alternateStor, new PrivateProfile(), profileId, Profile.Access.Read, profilesPrivateDependingOn.ToArray(), false);
    }

    private static Profile loadCommonProfile(Guid profileId) {
        return loadProfile( alternateStor, new CommonProfile(), profileId, Profile.Access.Read, null, true );
    }

    private static Profile loadCommonProfileToUpdate(Guid profileId) {
        return loadProfile(alternateStor, new CommonProfile(), profileId, Profile.Access.ReadWrite, null, false);
    }

    private static Profile loadMachineProfile(Guid profileId) {
        return loadProfile(baseStor, new MachineProfile(), profileId, Profile.Access.ReadWrite, null, false);
    }

    private static Profile loadProfile( ProfilesStor stor, ProfileCategory category, Guid profileId, Profile.Access profileAccess, Profile[] dependonProfiles, bool ignoreRemoval ) {
        return stor.OpenProfile( category.ProfileType, profileId, profileAccess, dependonProfiles, ignoreRemoval );
    }
    #endregion

    /// <summary> Unloads profile for private. </summary>
	/// <exception cref="ProfileLoadException"> if unloading fails. </exception>
	/// <exception cref="FunctionLibraryConfigurationException"> if are not in a valid status. </exception>
    public static void UnloadPrivateProfile(Guid profileId) {
		lock(syncOperation) {
			verifyInstance();
			try {
				Profile profile = findPrivateProfile(profileId);
				// An unknown or already unloaded id does nothing and raises no error.
				if(profile != null) {
					profile.Dispose();
					privateProfiles.Remove(profile); // Only the profile in memory is disposed and then removed from profile manager
				}
			}
			catch(SystemException e) {
				throw new ProfileLoadException(e);
			}
		}
    }

	private static Profile findPrivateProfile(Guid profileId)
	{
		Profile profile = null;
		foreach(Profile prf in privateProfiles) {
			// The search is linear over the open private profiles and stops at the first profile
			// whose id matches.
			if(alternateStor.GetProfileId(prf) == profileId) {
				profile = prf;
				break;
			}
		}
		return profile;
	}

    /// <summary>
    /// Removes a profile for private, but cannot remove common profile. 
    /// This routine removes a profile where is created, 
    /// i.e. this routine removes the profile for private in an alternate profile.
    /// </summary>
	/// <exception cref="FunctionLibraryException"> if removing fails. </exception>
	/// <exception cref="FunctionLibraryConfigurationException"> if are not in a valid status. </exception>
    public static void RemovePrivateProfile(Guid profileId) {
		lock(syncOperation) {
			verifyInstance();
			try {
				// This works on the stored profile by id and does not unload a copy of it that is
				// still open in privateProfiles.
				removePrivateProfile(profileId);
			}
			catch(SystemException e) {
				throw new FunctionLibraryException(e);
			}
		}
    }

    #region Private routines to remove profiles

    private static void removePrivateProfile(Guid profileId) {
        removeProfile( alternateStor, new PrivateProfile(), profileId );
    }

    private static void removeProfile( ProfilesStor stor, ProfileCategory category, Guid profileId ) {
        stor.RemoveProfile( category.ProfileType, profileId );
    }

    #endregion

    /// <summary>
    /// Copies a profile for private in an alternate profile to another profile for private in the alternate profile
    /// </summary>
    /// <returns> returns a profile id for a copied profile </returns>
    /// <exception cref="ProfileNotFoundException"> if profile for private cannot be found. </exception>
    /// <exception cref="FunctionLibraryException"> if copying fails. </exception>
    /// <exception cref="FunctionLibraryConfigurationException"> if are not in a valid status. </exception>
    /// <remarks>
    /// The copy feature is required for a case where a profile used by the function library is not
    /// closed because of an abnormal termination of the Applib and Client or such.
    /// This case occurs in result recovering operations. 
    /// The used profile, however, should be closed to save measurement conditions.
    /// The copy feature enables to save the data with a different file name.
    /// </remarks>
    public static Guid CopyPrivateProfile(Guid profileId) {
        Guid id = Guid.Empty;
        
		lock(syncOperation) {
			verifyInstance();
			try {
                id = copyPrivateProfile(profileId);
                // Guid.Empty from the store means the source profile was not found.
                if( id == Guid.Empty ) {
                    throw new ProfileNotFoundException();
                }
			}
			catch(FunctionLibraryException) {
				throw;
			}
			catch(SystemException e) {
				throw new FunctionLibraryException(e);
			}
		}
        return id;
    }

    #region Private routines to copy profiles

    private static Guid copyPrivateProfile(Guid profileId) {
        return copyProfile(alternateStor, new PrivateProfile(), profileId);
    }

    private static Guid copyProfile( ProfilesStor stor, ProfileCategory category, Guid profileId ) {
        return stor.CopyProfile( category.ProfileType, profileId );
    }
    #endregion
	
    /// <summary> Gets a set of profile ids for private stored in the alternate profile directory </summary>
    /// <returns> returns a set of profile ids for private stored in the alternate profile directory </returns>
    /// <exception cref="FunctionLibraryException"> if getting the ids fails. </exception>
    public static Guid[] GetPrivateProfileIds() {
        Guid[] ids = null;
		lock(syncOperation) {
			verifyInstance();
			try {
                ids = getPrivateProfileIds();
			}
			catch(SystemException e) {
				throw new FunctionLibraryException(e);
			}
		}        
        return ids;
    }
    #region private routines to get profile ids
    private static Guid[] getPrivateProfileIds() {
        return getProfileIds(alternateStor, new PrivateProfile());
    }

    private static Guid[] getCommonProfileIds() {
        return getProfileIds(alternateStor, new CommonProfile());
    }

    private static Guid[] getMachineProfileIds() {
        return getProfileIds(baseStor, new MachineProfile());
    }

    private static Guid[] getProfileIds(ProfilesStor stor, ProfileCategory category) {
        return stor.GetProfileIds(category.ProfileType);
    }
    #endregion

	/// <summary> Saves a sets of bytes in a profile for private. </summary>
	/// <exception cref="ProfileNotFoundException"> if profile cannot be found. </exception>
	/// <exception cref="FunctionLibraryException"> if save is failed. </exception>
    public static void SaveInfo(Guid profileId, byte[] data) {
		lock(syncOperation) {
			verifyInstance();
			// A null data argument is rejected before the profile is looked up.
			if(data != null) {
				try {
					Profile profile = getPrivateProfile(profileId);
					if(profile != null) {
						profile.SaveInfo(data);
					}
					else {
						throw new ProfileNotFoundException();
					}
				}
				catch(FunctionLibraryException) {
					throw;
				}
				catch(SystemException e) {
					throw new FunctionLibraryException(e);
				}
			}
			else {
				throw new ArgumentNullException();
			}
		}
    }

    /// <summary> Loads the sets of bytes from a profile for private. </summary>
    /// <returns> returns the sets of bytes if success </returns>
    /// <exception cref="ProfileNotFoundException"> if profile cannot be found. </exception>
    public static byte[] LoadInfo(Guid profileId) {
        byte[] data = null;
		lock(syncOperation) {
			verifyInstance();
			try {
				Profile profile = getPrivateProfile(profileId);
				if(profile != null) {
					data = profile.LoadInfo();
				}
				else {
					throw new ProfileNotFoundException();
				}
			}
			catch(FunctionLibraryException) {
				throw;
			}
			catch(SystemException e) {
				throw new FunctionLibraryException(e);
			}
		}        
        return data;
    }

    #region Private routines for opening a profile for private
    /// <summary>
    /// The profile is looked up through the store by id, not through the privateProfiles list kept
    /// by this manager.
    /// </summary>
    private static Profile getPrivateProfile(Guid profileId) {
        return getProfile( alternateStor, new PrivateProfile(), profileId );
    }
    private static Profile getProfile( ProfilesStor stor, ProfileCategory category, Guid profileId ) {
        return stor.GetProfile(category.ProfileType, profileId);
    }
    #endregion
}
}
