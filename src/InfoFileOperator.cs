using System.IO;

namespace Agilent.B1500.Library
{
	public class InfoFileOperator : FileOperator
	{
		#region Static method
		public static bool Exists(string path)
		{
			return File.Exists(path);
		}

		public static void SaveOnRename(string path, byte[] data)
		{
			Throw.ForNullOrEmpty(path);
			Throw.ForNull(data);

			string tmppath = Path.ChangeExtension(path, "tmp");
			save(tmppath, data, FileMode.Create);
			try
			{
				// File.Move fails if the target exists, so the old file is deleted first; by then
				// the new data is already safe in the temp file.
				File.Delete(path);
				File.Move(tmppath, path);
			}
			catch
			{
				// Once the original is deleted, the temporary file holds the only copy of the data.
				if (File.Exists(path))
				{
					File.Delete(tmppath);
				}
				throw;
			}
		}

		public static byte[] Load(string path)
		{
			return FileOperator.load(path);
		}
		#endregion

	}
}
