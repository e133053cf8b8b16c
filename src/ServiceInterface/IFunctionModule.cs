using System;

namespace Agilent.B1500.Library.ServiceInterface {
	/// <summary>
	/// What the library hands out for a stored module; FunctionModule implements it.
	/// </summary>
	public interface IFunctionModule {
		Guid ModuleId { get; }
	}
}
