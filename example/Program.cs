using System;
using System.IO;
using Agilent.B1500.Library;
using Agilent.B1500.Library.ServiceInterface;

namespace Example {
	public class NoteCode : ModuleCategory {
	}

	public class NoteData : DataModuleCategory {
	}

	public class SampleCode : ModuleCategory {
	}

	public class SampleData : DataModuleCategory {
	}

	/// <summary>
	/// A plain module: stored as an XML image. It holds a binding to a Sample.
	/// </summary>
	[FunctionModule (typeof (NoteCode), typeof (NoteData), typeof (PrivateProfile))]
	public class Note : FunctionModule {
		public string Text;
		public ModuleBinding Sample;
	}

	/// <summary>
	/// A [Serializable] module: stored as a binary image.
	/// </summary>
	[Serializable]
	[FunctionModule (typeof (SampleCode), typeof (SampleData), typeof (PrivateProfile))]
	public class Sample : FunctionModule {
		public double[] Values;
	}

	public static class Program {
		public static void Main (string[] args) {
			LibraryManager.Start (Path.GetFullPath (args[0]), null, false);
			try {
				ProfileManager.CreatePrivateProfile (PrivateProfileType.CommonShared);

				Sample sample = new Sample ();
				sample.Values = new double[] { 1.5, 2.5, 4.0 };
				Note note = new Note ();
				note.Text = "three points";
				note.Sample = new ModuleBinding (sample);
				// Saving the note saves the bound sample first and records the dependency.
				note.Save ();

				Note loaded = (Note) FunctionModule.CreateModuleInstance (note.ModuleId);
				Sample bound = (Sample) loaded.Sample.FunctionModule;
				Console.WriteLine ("note {0}: {1}", loaded.ModuleId, loaded.Text);
				Console.WriteLine ("sample {0}: {1}", bound.ModuleId, string.Join (", ", bound.Values));

				loaded.Remove ();
			} finally {
				LibraryManager.Terminate ();
			}
		}
	}
}
