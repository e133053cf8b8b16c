using System;

namespace Agilent.B1500.Library.ServiceInterface {
	/// <summary>
	/// Flags of a stored module, kept as an int in profile.db and in page files. Binary and
	/// Compressed are the names under which BinarySerialization and CompressionStore are read.
	/// </summary>
	[Flags]
	public enum ModuleProperties : int {
		None = 0,
		Composite = 0x01,
		Delete = 0x02,
		BinarySerialization = 0x04,
		Binary = BinarySerialization,
		CompressionStore = 0x08,
		Compressed = CompressionStore,
		Unregistered = 0x10,
		ReferencingBiasReference = 0x20,
		ReferencingAdhocCorrReference = 0x40,
		/// <summary>
		/// The flags a caller may set or reset through FunctionModule.SetProperty and ResetProperty.
		/// </summary>
		UserDefinedFlags = Composite | Delete | ReferencingBiasReference | ReferencingAdhocCorrReference
	}
}
