/*
 * Pairs a module's ModuleInfo with the Profile that holds it; the constructor rejects a null for
 * either.
 */
using System;

namespace Agilent.B1500.Library
{
	public class ModuleIdentity
	{
		public readonly ModuleInfo ModuleInfo;
		public readonly Profile Profile;

		public ModuleIdentity(ModuleInfo moduleInfo, Profile profile)
		{
			if (moduleInfo != null && profile != null)
			{
				ModuleInfo = moduleInfo;
				Profile = profile;
			}
			else
			{
				throw new ArgumentNullException();
			}
		}
	}
}
