/*
 * Drives the library end to end on throwaway folders. Each test starts it, creates profiles,
 * saves, loads or removes modules, and then checks the files and profile records left behind.
 * Helpers wrap every body in Start and Terminate, create a private profile, find a module's stored
 * file by its braced id, and read stored flags through ProfileOperator. Only one Start may be
 * active at a time.
 */
using System;
using System.IO;
using System.Linq;
using Agilent.B1500.Library;
using Agilent.B1500.Library.ServiceInterface;
using Xunit;

namespace FunctionLibrary.Tests {
	/// <summary>
	/// LibraryManager and ProfileManager are static, so every test that starts the library is in
	/// this one collection and none of them runs beside another.
	/// </summary>
	[Collection ("library")]
	public class LibraryTests {
		/// <summary>
		/// Terminate sits in finally so that a failed assertion cannot leave the library running; a
		/// running library would make the next Start throw InvalidOperationException.
		/// </summary>
		private static void run (string folder, bool commonUpdate, Action body) {
			LibraryManager.Start (folder, null, commonUpdate);
			try {
				body ();
			} finally {
				LibraryManager.Terminate ();
			}
		}

		/// <summary>
		/// Starts the library on a new folder with one private profile and hands on its path.
		/// </summary>
		private static void runPrivate (Action<string> body) {
			using (TempFolder folder = new TempFolder ()) {
				// The profile can only be created after Start. The body receives its folder, which
				// file and stored then search.
				run (folder.Path, false, () => body (ProfileManager.GetPrivateProfilePath (ProfileManager.CreatePrivateProfile (PrivateProfileType.CommonShared))));
			}
		}

		/// <summary>
		/// The stored file of a module under a profile folder, or null.
		/// </summary>
		private static string file (string profile, Guid moduleId) {
			// Searches all subfolders for a name "{id}.*". SingleOrDefault gives null when no
			// image exists and throws if two match, so each id may have at most one stored file.
			return Directory.GetFiles (profile, moduleId.ToString ("B") + ".*", SearchOption.AllDirectories).SingleOrDefault ();
		}

		private static T load<T> (Guid moduleId) {
			return (T) FunctionModule.CreateModuleInstance (moduleId);
		}

		private static ModuleProperties stored (string profile, Guid moduleId) {
			// Reads the row written to the profile, so it shows the flags as saved, not as held by
			// the in-memory module.
			using (ProfileOperator po = new ProfileOperator (profile)) {
				return po.GetModuleInfoByModuleId (moduleId).Properties;
			}
		}

		[Fact]
		public void StartMakesTheStoreAndTerminateStopsIt () {
			using (TempFolder folder = new TempFolder ()) {
				// Calling Start while the library already runs throws InvalidOperationException.
				// After the run, the folder holds master.db, fml.lst, one profile folder with its
				// profile.db under $00000001, and one folder under $00000002.
				run (folder.Path, false, () => Assert.Throws<InvalidOperationException> (() => LibraryManager.Start (folder.Path, null, false)));
				Assert.True (File.Exists (folder["master.db"]));
				Assert.True (File.Exists (folder["fml.lst"]));
				string machine = Directory.GetDirectories (folder["$00000001"]).Single ();
				Assert.True (File.Exists (Path.Combine (machine, "profile.db")));
				Assert.Single (Directory.GetDirectories (folder["$00000002"]));
				// Once the library is terminated, ScanCodeModules and module loading both throw
				// FunctionLibraryConfigurationException.
				Assert.Throws<FunctionLibraryConfigurationException> (() => LibraryManager.ScanCodeModules ());

				// PerformShakedown runs on a stopped library and keeps the existing folder under
				// $00000001 instead of adding another.
				LibraryManager.PerformShakedown (folder.Path);
				Assert.Equal (machine, Directory.GetDirectories (folder["$00000001"]).Single ());
				Assert.Throws<FunctionLibraryConfigurationException> (() => FunctionModule.CreateModuleInstance (Guid.NewGuid ()));
			}
		}

		[Fact]
		public void PrivateProfilesAreCreatedCopiedLoadedAndRemoved () {
			using (TempFolder folder = new TempFolder ()) {
				run (folder.Path, false, () => {
					Guid shared = ProfileManager.CreatePrivateProfile (PrivateProfileType.CommonShared);
					Guid own = ProfileManager.CreatePrivateProfile (PrivateProfileType.SelfContained);
					// Ids are sorted on both sides so that the check does not depend on listing
					// order.
					Assert.Equal (new[] { shared, own }.OrderBy (id => id), ProfileManager.GetPrivateProfileIds ().OrderBy (id => id));
					byte[] info = { 1, 2, 3 };
					ProfileManager.SaveInfo (shared, info);
					Assert.Equal (info, ProfileManager.LoadInfo (shared));

					// The profile is unloaded before it is copied. The copy gets its own id, loads
					// under that id, and carries the info bytes saved on the source.
					ProfileManager.UnloadPrivateProfile (shared);
					Guid copy = ProfileManager.CopyPrivateProfile (shared);
					Assert.Equal (copy, ProfileManager.LoadPrivateProfile (copy));
					Assert.Equal (info, ProfileManager.LoadInfo (copy));

					// Removal deletes the folder and the listing entry. Copying or loading the
					// removed id then throws ProfileNotFoundException.
					ProfileManager.RemovePrivateProfile (shared);
					Assert.False (Directory.Exists (ProfileManager.GetPrivateProfilePath (shared)));
					Assert.Equal (new[] { own, copy }.OrderBy (id => id), ProfileManager.GetPrivateProfileIds ().OrderBy (id => id));
					Assert.Throws<ProfileNotFoundException> (() => ProfileManager.CopyPrivateProfile (shared));
					Assert.Throws<ProfileNotFoundException> (() => ProfileManager.LoadPrivateProfile (shared));
				});
			}
		}

		[Fact]
		public void SaveStoresXmlBinaryAndCompressedImages () {
			runPrivate (profile => {
				// The class decides the image format: a plain class gives .xml and a
				// [Serializable] one gives .bin. The binary image of 2000 ints is stored
				// compressed as .bin.gz, while the one of 3 ints is not, and the compressed image
				// loads back unchanged.
				PlainModule plain = new PlainModule { Text = "plain" };
				plain.Save ();
				BinaryModule binary = new BinaryModule { Values = new[] { 1, 2, 3 } };
				binary.Save ();
				BinaryModule big = new BinaryModule { Values = Enumerable.Range (0, 2000).ToArray () };
				big.Save ();
				Assert.EndsWith (".xml", file (profile, plain.ModuleId));
				Assert.EndsWith (".bin", file (profile, binary.ModuleId));
				Assert.EndsWith (".bin.gz", file (profile, big.ModuleId));
				Assert.Equal (big.Values, load<BinaryModule> (big.ModuleId).Values);

				// An unchanged module keeps its id on a second Save. After Touch marks it
				// modified, Save assigns a new id, deletes the old file, and the old id can no
				// longer be loaded.
				Guid first = plain.ModuleId;
				plain.Save ();
				Assert.Equal (first, plain.ModuleId);
				plain.Text = "changed";
				plain.Touch ();
				plain.Save ();
				Assert.NotEqual (first, plain.ModuleId);
				Assert.Null (file (profile, first));
				Assert.Throws<ModuleNotFoundException> (() => FunctionModule.CreateModuleInstance (first));
				Assert.Equal ("changed", load<PlainModule> (plain.ModuleId).Text);
			});
		}

		[Fact]
		public void BindingsSaveTheBoundModulesFirstAndLoadThemBack () {
			runPrivate (profile => {
				PlainModule child = new PlainModule { Text = "child" };
				BinaryModule other = new BinaryModule { Values = new[] { 7 } };
				// Saving the parent saves child and other first, so their ids exist. The null slot
				// in More adds no dependency, so exactly these two ids are recorded.
				ParentModule parent = new ParentModule { Child = new ModuleBinding (child), More = new[] { new ModuleBinding (other), null } };
				parent.Save ();
				using (ProfileOperator po = new ProfileOperator (profile)) {
					Assert.Equal (new[] { child.ModuleId, other.ModuleId }.OrderBy (id => id), po.GetDependentModules (parent.ModuleId).OrderBy (id => id));
				}

				ParentModule loaded = load<ParentModule> (parent.ModuleId);
				Assert.Equal ("child", ((PlainModule) loaded.Child.FunctionModule).Text);
				Assert.Equal (new[] { 7 }, ((BinaryModule) loaded.More[0].FunctionModule).Values);
			});
		}

		[Fact]
		public void ModulesLoadByIdByClassAndAllOfAClass () {
			runPrivate (profile => {
				PlainModule older = new PlainModule { Text = "older" };
				older.Save ();
				PlainModule newer = new PlainModule { Text = "newer" };
				newer.Save ();
				// CreateDefaultModuleInstance returns the module of the class saved last, and
				// EnumerateModuleInstances lists newest first. A class with nothing saved, here
				// ContentModule, throws ModuleNotFoundException, and so does an unknown id.
				Assert.Equal ("older", load<PlainModule> (older.ModuleId).Text);
				Assert.Equal ("newer", ((PlainModule) FunctionModule.CreateDefaultModuleInstance (typeof (PlainModule))).Text);
				Assert.Equal (new[] { "newer", "older" }, LibraryManager.EnumerateModuleInstances (typeof (PlainModule)).Select (m => ((PlainModule) m).Text));
				Assert.Throws<ModuleNotFoundException> (() => FunctionModule.CreateModuleInstance (Guid.NewGuid ()));
				Assert.Throws<ModuleNotFoundException> (() => FunctionModule.CreateDefaultModuleInstance (typeof (ContentModule)));
			});
		}

		[Fact]
		public void RemoveDeletesTheModuleAndTheFlaggedChildrenOfItsLastParent () {
			runPrivate (profile => {
				PlainModule plain = new PlainModule { Text = "gone" };
				plain.Save ();
				Guid id = plain.ModuleId;
				string stored = file (profile, id);
				// A module that no other module binds is deleted outright, file included.
				plain.Remove ();
				Assert.False (File.Exists (stored));
				Assert.Throws<ModuleNotFoundException> (() => FunctionModule.CreateModuleInstance (id));

				// flagged carries ReferencingBiasReference and is bound by both parents; kept has
				// no flag and only first binds it. Removing first leaves flagged in place for
				// second. Removing second, its last parent, deletes flagged as well, while kept
				// outlives first's removal.
				PlainModule flagged = new PlainModule { Text = "flagged" };
				flagged.SetProperty (ModuleProperties.ReferencingBiasReference);
				PlainModule kept = new PlainModule { Text = "kept" };
				ParentModule first = new ParentModule { Child = new ModuleBinding (flagged), More = new[] { new ModuleBinding (kept) } };
				first.Save ();
				ParentModule second = new ParentModule { Child = new ModuleBinding (flagged) };
				second.Save ();
				first.Remove ();
				Assert.Equal ("flagged", load<PlainModule> (flagged.ModuleId).Text);
				second.Remove ();
				Assert.Throws<ModuleNotFoundException> (() => FunctionModule.CreateModuleInstance (flagged.ModuleId));
				Assert.Equal ("kept", load<PlainModule> (kept.ModuleId).Text);
			});
		}

		[Fact]
		public void SizesCountWholeClusters () {
			runPrivate (profile => {
				// A fixed seed keeps the 3000 values, and so the length of big's file, the same on
				// every run.
				Random random = new Random (1);
				PlainModule small = new PlainModule { Text = "small" };
				BinaryModule big = new BinaryModule { Values = Enumerable.Range (0, 3000).Select (i => random.Next ()).ToArray () };
				ParentModule parent = new ParentModule { Child = new ModuleBinding (small), More = new[] { new ModuleBinding (big) } };
				parent.Save ();
				FileInfo smallFile = new FileInfo (file (profile, small.ModuleId));
				long bigLength = new FileInfo (file (profile, big.ModuleId)).Length;
				// A length of 8193 to 12288 bytes is more than two but at most three 4096-byte
				// clusters.
				Assert.InRange (bigLength, 8193, 12288);

				// GetFileSize returns the byte length and that length rounded up to whole
				// 4096-byte clusters: one cluster (4096) for the small file and three (3 × 4096 =
				// 12288) for big. GetChildrenFileSize adds both figures over the bound modules,
				// giving 4096 + 12288 = 16384 for the cluster total.
				Assert.Equal (new[] { smallFile.Length, 4096 }, small.GetFileSize ());
				Assert.Equal (new[] { bigLength, 12288 }, big.GetFileSize ());
				Assert.Equal (new[] { smallFile.Length + bigLength, 4096 + 12288 }, parent.GetChildrenFileSize ());
				Assert.Equal (smallFile.LastWriteTime, small.GetLastWriteTime ());
				// A module that was never saved has no file, so the result is empty.
				Assert.Empty (new PlainModule ().GetFileSize ());
			});
		}

		[Fact]
		public void CommonUpdateSavesIntoTheCommonProfile () {
			using (TempFolder folder = new TempFolder ()) {
				Guid id = Guid.Empty;
				// With commonUpdate true, a CommonModule is saved into the common profile folder.
				run (folder.Path, true, () => {
					CommonModule common = new CommonModule { Text = "shared" };
					common.Save ();
					id = common.ModuleId;
					Assert.NotNull (file (ProfileManager.GetCommonProfilePath (), id));
				});
				run (folder.Path, false, () => {
					string profile = ProfileManager.GetPrivateProfilePath (ProfileManager.CreatePrivateProfile (PrivateProfileType.CommonShared));
					// A later run without common update still loads that module while a private
					// profile is in use.
					Assert.Equal ("shared", load<CommonModule> (id).Text);

					// Outside a common update a module of the common profile is saved privately.
					CommonModule mine = new CommonModule { Text = "mine" };
					mine.Save ();
					Assert.NotNull (file (profile, mine.ModuleId));
					Assert.Null (file (ProfileManager.GetCommonProfilePath (), mine.ModuleId));
				});
			}
		}

		[Fact]
		public void ConsolidationCopiesMissingModulesWithTheirDependencies () {
			using (TempFolder folder = new TempFolder ()) {
				string profile = null;
				// bound and grandchild are machine-profile modules declared outside the run so
				// that their ids can be used afterwards. bound binds grandchild, and a private
				// ParentModule binds bound.
				MachineModule bound = new MachineModule { Text = "bound" };
				MachineModule grandchild = new MachineModule { Text = "grandchild" };
				run (folder.Path, false, () => {
					profile = ProfileManager.GetPrivateProfilePath (ProfileManager.CreatePrivateProfile (PrivateProfileType.CommonShared));
					bound.Child = new ModuleBinding (grandchild);
					new ParentModule { Child = new ModuleBinding (bound) }.Save ();
				});
				string machine = Directory.GetDirectories (folder["$00000001"]).Single ();
				using (ProfileOperator exporter = new ProfileOperator (machine))
				using (ProfileOperator importer = new ProfileOperator (profile)) {
					// The private profile refers to bound without holding it, so bound is missing.
					// grandchild is reached only through bound and is not listed.
					Assert.Equal (new[] { bound.ModuleId }, importer.GetMissingModules ());
					// A callback that returns false leaves everything uncopied. With null, bound
					// is copied together with grandchild and the dependency between them, so
					// nothing stays missing.
					ProfileConsolidator.Consolidate (exporter, importer, () => false);
					Assert.Equal (new[] { bound.ModuleId }, importer.GetMissingModules ());

					ProfileConsolidator.Consolidate (exporter, importer, null);
					Assert.Empty (importer.GetMissingModules ());
					Assert.True (importer.Contains (grandchild.ModuleId));
					Assert.Equal (new[] { grandchild.ModuleId }, importer.GetDependentModules (bound.ModuleId));
				}
				Assert.NotNull (file (profile, grandchild.ModuleId));

				// A folder that is not there fails the constructor, and its finalizer then runs safely.
				Assert.Throws<DirectoryNotFoundException> (() => new ProfileOperator (folder["missing"]));
				// These two calls make the finalizer run before the test ends.
				GC.Collect ();
				GC.WaitForPendingFinalizers ();
			}
		}

		[Fact]
		public void WithoutModificationControlOnlyAChangedImageIsSaved () {
			runPrivate (profile => {
				// With ModificationControl off, no Touch is needed. Save keeps the id while the
				// image is unchanged and gives a new id once Text differs.
				ContentModule content = new ContentModule { Text = "same" };
				content.Save ();
				Guid first = content.ModuleId;
				content.Save ();
				Assert.Equal (first, content.ModuleId);
				content.Text = "other";
				content.Save ();
				Assert.NotEqual (first, content.ModuleId);
			});
		}

		[Fact]
		public void SetPropertyLetsOnlyUserDefinedFlagsThrough () {
			runPrivate (profile => {
				PlainModule plain = new PlainModule ();
				// Unregistered lies outside UserDefinedFlags and is dropped, so only Composite and
				// Delete reach the stored row. ResetProperty then clears Delete alone.
				plain.SetProperty (ModuleProperties.Composite | ModuleProperties.Delete | ModuleProperties.Unregistered);
				Assert.True (plain.IsComposite);
				plain.Save ();
				Assert.Equal (ModuleProperties.Composite | ModuleProperties.Delete, stored (profile, plain.ModuleId));
				plain.ResetProperty (ModuleProperties.Delete);
				Assert.False (plain.IsDelete);
				Assert.True (plain.IsComposite);
			});
		}

		[Fact]
		public void ABindingCycleThrows () {
			runPrivate (profile => {
				// a and b bind each other, so saving one reaches it again through the other and
				// throws InProcessOperationException.
				ParentModule a = new ParentModule ();
				ParentModule b = new ParentModule { Child = new ModuleBinding (a) };
				a.Child = new ModuleBinding (b);
				Assert.Throws<InProcessOperationException> (() => a.Save ());
				// InvalidModule's attribute names string as its data category, so Save rejects the
				// class.
				Assert.Throws<InvalidFunctionModuleException> (() => new InvalidModule ().Save ());
			});
		}

		[Fact]
		public void RemovalWaitsWhileADependencyOrADependentProfileRefersToTheModule () {
			runPrivate (profile => {
				PlainModule child = new PlainModule { Text = "child" };
				MachineModule machine = new MachineModule { Text = "machine" };
				ParentModule parent = new ParentModule { Child = new ModuleBinding (child), More = new[] { new ModuleBinding (machine) } };
				parent.Save ();
				Guid childId = child.ModuleId;
				Guid machineId = machine.ModuleId;
				// Removing modules that the parent still binds keeps them stored. The child is
				// left with only Unregistered set, and both still load until the parent's removal
				// deletes them.
				child.Remove ();
				machine.Remove ();
				Assert.Equal (ModuleProperties.Unregistered, stored (profile, childId));
				Assert.Equal ("child", load<PlainModule> (childId).Text);
				Assert.Equal ("machine", load<MachineModule> (machineId).Text);

				parent.Remove ();
				Assert.Throws<ModuleNotFoundException> (() => FunctionModule.CreateModuleInstance (childId));
				Assert.Throws<ModuleNotFoundException> (() => FunctionModule.CreateModuleInstance (machineId));
			});
		}

		[Fact]
		public void ARolledBackSaveKeepsTheFilesQueuedForDeletion () {
			runPrivate (profile => {
				PlainModule child = new PlainModule { Text = "before" };
				child.Save ();
				Guid before = child.ModuleId;
				string stored = file (profile, before);
				child.Text = "after";
				child.Touch ();
				// child already holds a modified image when the parent save fails on
				// InvalidModule. Its id has moved on, but the rollback leaves the old file on disk
				// and loadable, and the new id was never stored.
				ParentModule parent = new ParentModule { Child = new ModuleBinding (child), More = new[] { new ModuleBinding (new InvalidModule ()) } };
				Assert.Throws<InvalidFunctionModuleException> (() => parent.Save ());
				Assert.NotEqual (before, child.ModuleId);
				Assert.True (File.Exists (stored));
				Assert.Equal ("before", load<PlainModule> (before).Text);
				Assert.Throws<ModuleNotFoundException> (() => FunctionModule.CreateModuleInstance (child.ModuleId));
			});
		}

		[Fact]
		public void AFailureInAModulesOwnCodeRollsBackTheSaveAndTheRemoval () {
			runPrivate (profile => {
				PlainModule child = new PlainModule { Text = "before" };
				child.Save ();
				Guid before = child.ModuleId;
				child.Touch ();
				// An exception from a subclass's OnSave reaches the caller unchanged and rolls
				// back the whole parent save, so child's old image still loads.
				ParentModule parent = new ParentModule { Child = new ModuleBinding (child), More = new[] { new ModuleBinding (new FailingModule { Fail = true }) } };
				Assert.Throws<InvalidOperationException> (() => parent.Save ());
				Assert.Equal ("before", load<PlainModule> (before).Text);

				FailingModule failing = new FailingModule ();
				failing.Save ();
				failing.Fail = true;
				// A throw from Dispose during Remove aborts the removal as well: the file stays
				// and the module still loads.
				Assert.Throws<InvalidOperationException> (() => failing.Remove ());
				Assert.NotNull (file (profile, failing.ModuleId));
				load<FailingModule> (failing.ModuleId);
			});
		}

		[Fact]
		public void ADependentProfileClosesAfterTheProfileItPointsTo () {
			using (TempFolder folder = new TempFolder ()) {
				// The private profile is opened with machine as the profile it depends on.
				// Disposing machine first and the dependent second is the order under test.
				Profile machine = new Profile (folder["machine"], Profile.Access.ReadWrite, null, false);
				Profile dependent = new Profile (folder["private"], Profile.Access.ReadWrite, new[] { machine }, false);
				machine.Dispose ();
				dependent.Dispose ();
				// Its lock is released, so the folder opens for writing again.
				new Profile (folder["private"], Profile.Access.ReadWrite, null, false).Dispose ();
			}
		}
	}
}
