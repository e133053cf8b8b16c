/*
 * Writes new module files with FileMode.CreateNew instead of Create, and reads them back.
 */
using System.IO;

namespace Agilent.B1500.Library
{
	public class ModuleFileOperator : FileOperator
	{
		public static void SaveNew(string path, byte[] data)
		{
			save(path, data, FileMode.CreateNew);
		}

		public static byte[] Load(string path)
		{
			return FileOperator.load(path);
		}
	}
}
