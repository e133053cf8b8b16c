using System;
using System.IO;
using Agilent.B1500.Library;
using Agilent.B1500.Library.ServiceInterface;

namespace FunctionLibrary.Tests {
	public class TestCode : ModuleCategory {
	}

	public class TestData : DataModuleCategory {
	}

	/// <summary>
	/// A plain module, stored as an XML image.
	/// </summary>
	[FunctionModule (typeof (TestCode), typeof (TestData), typeof (PrivateProfile))]
	public class PlainModule : FunctionModule {
		public string Text;

		public void Touch () {
			NotifyModification ();
		}
	}

	/// <summary>
	/// A [Serializable] module, stored as a binary image.
	/// </summary>
	[Serializable]
	[FunctionModule (typeof (TestCode), typeof (TestData), typeof (PrivateProfile))]
	public class BinaryModule : FunctionModule {
		public int[] Values;
	}

	/// <summary>
	/// A module holding a binding and an array of them.
	/// </summary>
	[FunctionModule (typeof (TestCode), typeof (TestData), typeof (PrivateProfile))]
	public class ParentModule : FunctionModule {
		public ModuleBinding Child;
		public ModuleBinding[] More;
	}

	/// <summary>
	/// Saved whenever its image differs from the stored one.
	/// </summary>
	[FunctionModule (typeof (TestCode), typeof (TestData), typeof (PrivateProfile), ModificationControl = false)]
	public class ContentModule : FunctionModule {
		public string Text;
	}

	[FunctionModule (typeof (TestCode), typeof (TestData), typeof (CommonProfile))]
	public class CommonModule : FunctionModule {
		public string Text;
	}

	[FunctionModule (typeof (TestCode), typeof (TestData), typeof (MachineProfile))]
	public class MachineModule : FunctionModule {
		public string Text;
		public ModuleBinding Child;
	}

	/// <summary>
	/// Once Fail is set, its own save and dispose steps throw, as a subclass's code may.
	/// </summary>
	[FunctionModule (typeof (TestCode), typeof (TestData), typeof (PrivateProfile))]
	public class FailingModule : FunctionModule {
		public bool Fail;

		protected override void OnSave () {
			if (Fail) {
				throw new InvalidOperationException ();
			}
		}

		protected override void Dispose (bool disposing) {
			if (Fail) {
				throw new InvalidOperationException ();
			}
			base.Dispose (disposing);
		}
	}

	/// <summary>
	/// Its data category is no ModuleCategory, so the attribute is not valid.
	/// </summary>
	[FunctionModule (typeof (TestCode), typeof (string), typeof (PrivateProfile))]
	public class InvalidModule : FunctionModule {
	}

	/// <summary>
	/// A folder of its own under the temporary folder, deleted on Dispose.
	/// </summary>
	public sealed class TempFolder : IDisposable {
		public readonly string Path = System.IO.Path.Combine (System.IO.Path.GetTempPath (), "fl-" + Guid.NewGuid ().ToString ("N"));

		public TempFolder () {
			Directory.CreateDirectory (Path);
		}

		public string this[string name] {
			get { return System.IO.Path.Combine (Path, name); }
		}

		public void Dispose () {
			Directory.Delete (Path, true);
		}
	}
}
