using System;
using System.Xml.Serialization;
using Agilent.B1500.Library.ServiceInterface;

namespace Agilent.B1500.Library
{
	/// <summary>
	/// Module binding class(not support shallow copy)
	/// This class saves a module ID and instantiates the FunctionModule object in the library.
	/// <br/>
	/// Note: 
	/// The FunctionModule instance to be associated must inherit the [Serializable] attribute.
	/// </summary>
	[Serializable]
	public class ModuleBinding
	{
		private Guid moduleId = Guid.Empty;
		/// <summary>
		/// Only the ID is serialized; after deserialization the module is recreated on first
		/// access.
		/// </summary>
		[NonSerialized]
		private IFunctionModule boundModule;

		/// <summary>
		/// Constructor
		/// </summary>
		public ModuleBinding() : this(Guid.Empty)
		{
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="moduleId">Module ID</param>
		public ModuleBinding(Guid moduleId)
		{
			this.moduleId = moduleId;
			this.boundModule = null;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="boundModule">Function module</param>
		public ModuleBinding(IFunctionModule boundModule)
		{
			if (boundModule != null)
			{
				this.boundModule = boundModule;
				this.Renew();
			}
			else
			{
				throw new ArgumentNullException();
			}
		}

		/// <summary>
		/// Renew binding
		/// </summary>
		/// <returns>true if renew</returns>
		public bool Renew()
		{
			// Copies the ID from the bound module; a disposed module leaves the stored ID. Returns
			// true when the ID changed.
			Guid id = moduleId;
			if (IsBound)
			{
				try
				{
					moduleId = boundModule.ModuleId;
				}
				catch (ObjectDisposedException)
				{
				}
			}
			return id != moduleId;
		}

		/// <summary>
		/// Free binding module
		/// </summary>
		public void Free()
		{
			if (IsBound)
			{
				// The ID is captured before disposal, while the module can still report it.
				Renew();
				if (boundModule is IDisposable)
				{
					try
					{
						((IDisposable)boundModule).Dispose();
					}
					catch (ObjectDisposedException)
					{
					}
				}
				boundModule = null;
			}
		}

		/// <summary>
		/// Module ID
		/// </summary>
		public Guid ModuleId
		{
			get { Renew(); return moduleId; }
			// Setting does not unbind, so a bound module's ID replaces the set value on the next
			// read.
			set { moduleId = value; }
		}

		/// <summary>
		/// True if it is enable to be bound.
		/// </summary>
		[XmlIgnore]
		public bool IsBindable { get { return moduleId != Guid.Empty; } }

		/// <summary>
		/// True if it binding object exist
		/// </summary>
		[XmlIgnore]
		public bool IsBound { get { return boundModule != null; } }

		/// <summary>
		/// Function module object has been instantiated.
		/// </summary>
		[XmlIgnore]
		public IFunctionModule FunctionModule { get { return CreateModuleInstance(); } }

		/// <summary>
		/// Instantiate a function module.
		/// </summary>
		/// <returns>FunctionModule instance</returns>
		protected virtual IFunctionModule CreateModuleInstance()
		{
			// Instantiates lazily, only when unbound with a non-empty ID. With an empty ID and no
			// module it returns null.
			if (!IsBound && IsBindable)
			{
				this.boundModule = Agilent.B1500.Library.FunctionModule.CreateModuleInstance(this.moduleId);
			}
			return this.boundModule;
		}
	}
}
