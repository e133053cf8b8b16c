namespace Agilent.B1500.Library.ServiceInterface {
	/// <summary>
	/// Base of the code and data categories that a FunctionModuleAttribute names.
	/// </summary>
	public class ModuleCategory {
	}

	public class DataModuleCategory : ModuleCategory {
	}

	/// <summary>
	/// A kind of profile; ProfileType names its folder in a profiles store.
	/// </summary>
	public abstract class ProfileCategory {
		public abstract int ProfileType { get; }
	}

	public sealed class MachineProfile : ProfileCategory {
		public override int ProfileType {
			get { return 1; }
		}
	}

	public sealed class CommonProfile : ProfileCategory {
		public override int ProfileType {
			get { return 2; }
		}
	}

	public sealed class PrivateProfile : ProfileCategory {
		public override int ProfileType {
			get { return 3; }
		}
	}
}
