/*
 * Declares the library's exception types, all deriving from FunctionLibraryException. Most add no
 * members; the rest pass on an inner error, an id with an assembly path, or a file path as the
 * message.
 */
using System;

namespace Agilent.B1500.Library.ServiceInterface {
	/// <summary>
	/// Base of the library's own exceptions. It is not a SystemException, so callers can tell it
	/// from the system errors that the library wraps in it.
	/// </summary>
	public class FunctionLibraryException : Exception {
		public FunctionLibraryException () {
		}

		/// <summary>
		/// The message is null, so Message falls back to the default text that Exception supplies.
		/// </summary>
		public FunctionLibraryException (Exception inner) : base (null, inner) {
		}

		protected FunctionLibraryException (string message, Exception inner) : base (message, inner) {
		}
	}

	public class FunctionLibraryConfigurationException : FunctionLibraryException {
	}

	public class ModuleNotFoundException : FunctionLibraryException {
	}

	public class InvalidFunctionModuleException : FunctionLibraryException {
	}

	public class InvalidModuleAssemblyException : FunctionLibraryException {
	}

	public class InProcessOperationException : FunctionLibraryException {
	}

	public class ProfileNotFoundException : FunctionLibraryException {
	}

	public class ProfileLoadException : FunctionLibraryException {
		public ProfileLoadException (Exception inner) : base (inner) {
		}
	}

	public class IncompatibleFunctionModuleException : FunctionLibraryException {
		/// <summary>
		/// The message is the module id, then "in", then the assembly path, and there is no inner
		/// exception.
		/// </summary>
		public IncompatibleFunctionModuleException (Guid moduleId, string assemblyPath)
			: base (string.Format ("{0} in {1}", moduleId, assemblyPath), null) {
		}
	}

	public class FunctionModuleSerializationException : FunctionLibraryException {
		/// <summary>
		/// The file path becomes the message, and the underlying failure is kept as InnerException.
		/// </summary>
		public FunctionModuleSerializationException (string path, Exception inner) : base (path, inner) {
		}
	}

	public class FunctionModuleDeserializationException : FunctionLibraryException {
		public FunctionModuleDeserializationException (string path, Exception inner) : base (path, inner) {
		}
	}
}
