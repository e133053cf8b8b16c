/*
 * Checks the module catalog. LibraryManager.ScanCodeModules rewrites fml.lst from the program's
 * DLLs. FunctionModuleList scans a folder, writes and reads the catalog text, maps module ids to
 * assembly file names and checks one list against another. The test also builds a DLL whose type
 * cannot load and shows that scanning skips it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using Agilent.B1500.Library;
using Agilent.B1500.Library.ServiceInterface;
using Xunit;

namespace FunctionLibrary.Tests {
	[Collection ("library")]
	public class CatalogTests {
		private static readonly string bin = AppContext.BaseDirectory;

		[Fact]
		public void ScanListsTheModuleTypesOfTheProgramsDlls () {
			using (TempFolder folder = new TempFolder ()) {
				// A broken fml.lst holds no module and is written anew on start.
				File.WriteAllText (folder["fml.lst"], "# nothing\n");
				LibraryManager.Start (folder.Path, null, false);
				try {
					LibraryManager.ScanCodeModules ();
				} finally {
					LibraryManager.Terminate ();
				}
				string catalog = File.ReadAllText (folder["fml.lst"]);
				// Each entry names the class GUID, the class name and the assembly file.
				// InvalidModule, whose attribute is not valid, is left out.
				Assert.Contains (typeof (PlainModule).GUID + ":PlainModule", catalog);
				Assert.Contains ("FunctionLibrary.Tests.dll", catalog);
				Assert.DoesNotContain (typeof (InvalidModule).GUID.ToString (), catalog);

				FunctionModuleList list = new FunctionModuleList ();
				list.Update (bin);
				StringWriter writer = new StringWriter ();
				list.Write (writer);
				FunctionModuleList read = new FunctionModuleList ();
				// A list written out and read back still contains every entry of the scanned list,
				// so VerifyInclusionOf passes.
				read.Read (new StringReader (writer.ToString ()));
				Assert.Equal ("FunctionLibrary.Tests.dll", read.GetAssemblyFileName (typeof (BinaryModule).GUID));
				read.VerifyInclusionOf (list);

				// The line id:name:file brings in an id that list lacks, so VerifyInclusionOf
				// throws, and the message carries that id.
				FunctionModuleList other = new FunctionModuleList ();
				Guid unknown = Guid.NewGuid ();
				other.Read (new StringReader (unknown + ":Other:other.dll"));
				IncompatibleFunctionModuleException e = Assert.Throws<IncompatibleFunctionModuleException> (() => list.VerifyInclusionOf (other));
				Assert.Contains (unknown.ToString (), e.Message);

				// A DLL whose types cannot load is skipped: Derived's base type lives in an
				// assembly that is never written.
				PersistedAssemblyBuilder missing = new PersistedAssemblyBuilder (new AssemblyName ("Missing"), typeof (object).Assembly);
				TypeBuilder baseType = missing.DefineDynamicModule ("Missing").DefineType ("Base", TypeAttributes.Public);
				baseType.CreateType ();
				PersistedAssemblyBuilder broken = new PersistedAssemblyBuilder (new AssemblyName ("Broken"), typeof (object).Assembly);
				broken.DefineDynamicModule ("Broken").DefineType ("Derived", TypeAttributes.Public, baseType).CreateType ();
				broken.Save (folder["Broken.dll"]);
				File.Copy (Path.Combine (bin, "FunctionLibrary.Tests.dll"), folder["Tests.dll"]);

				// Rescanning the temporary folder passes over Broken.dll without failing and maps
				// PlainModule to the copied Tests.dll.
				list.Update (folder.Path);
				Assert.Equal ("Tests.dll", list.GetAssemblyFileName (typeof (PlainModule).GUID));
			}
		}
	}
}
