/*
 * Marks a class as a function module and records three category types. Each read turns a type into
 * a new ModuleCategory or ProfileCategory instance. ModificationControl, true by default, makes
 * FunctionModule decide whether to store a save by its modified flag rather than by comparing
 * images. IsValid holds only when all three types produce instances.
 */
using System;
using System.Security.Cryptography;
using Agilent.B1500.Library.ServiceInterface;

namespace Agilent.B1500.Library {

	[Serializable]
	[AttributeUsage (AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
	public sealed partial class FunctionModuleAttribute : Attribute {
		private Type codeModuleCategory;
		private Type dataModuleCategory;
		private Type defaultDataProfileCategory;
		private bool modificationControl = true;

		/// <summary>
		/// The types are stored as given and are not checked until a category is read.
		/// </summary>
		public FunctionModuleAttribute (Type codeModuleCategory, Type dataModuleCategory, Type defaultDataProfileCategory) {
			this.codeModuleCategory = codeModuleCategory;
			this.dataModuleCategory = dataModuleCategory;
			this.defaultDataProfileCategory = defaultDataProfileCategory;
			this.modificationControl = true;
		}

		public ModuleCategory CodeModuleCategory {
			get { return getCodeModuleCategory (); }
		}

		public ModuleCategory DataModuleCategory {
			get { return getDataModuleCategory (); }
		}

		public ProfileCategory DefaultDataProfileCategory {
			get { return getDefaultDataProfileCategory (); }
		}

		private ModuleCategory getCodeModuleCategory () {
			return createCategory<ModuleCategory> (this.codeModuleCategory);
		}

		private ModuleCategory getDataModuleCategory () {
			return createCategory<ModuleCategory> (this.dataModuleCategory);
		}

		private ProfileCategory getDefaultDataProfileCategory () {
			return createCategory<ProfileCategory> (this.defaultDataProfileCategory);
		}

		/// <summary>
		/// Null unless the type strictly derives from T; T itself is rejected. A new instance is
		/// created on every call.
		/// </summary>
		private static T createCategory<T> (Type categoryType) where T : class {
			T category = null;
			if (categoryType != null && categoryType.IsSubclassOf (typeof (T))) {
				category = (T) Activator.CreateInstance (categoryType);
			}
			return category;
		}

		public bool ModificationControl {
			get { return this.modificationControl; }
			set { this.modificationControl = value; }
		}

		public bool IsValid {
			get { return isValidAttribute (); }
		}

		/// <summary>
		/// Each call builds all three categories through createCategory, running their
		/// parameterless constructors. It is false if any type is null or not a strict subclass.
		/// </summary>
		private bool isValidAttribute () {
			bool valid = false;

			ModuleCategory codeCategory = this.getCodeModuleCategory ();
			ModuleCategory dataCategory = this.getDataModuleCategory ();
			ProfileCategory profileCategory = this.getDefaultDataProfileCategory ();
			if (codeCategory != null && dataCategory != null && profileCategory != null) {
				valid = true;
			}

			return valid;
		}
	}
}
