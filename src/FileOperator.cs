/*
 * Writes a byte array to a file opened exclusively with the caller's FileMode, and reads a whole
 * file back into one array. Both methods reject a null or empty path.
 */
using System.IO;

namespace Agilent.B1500.Library {
	public class FileOperator {

		protected static void save (string path, byte[] data, FileMode fmode) {
			Throw.ForNullOrEmpty (path);
			Throw.ForNull (data);

			using (System.IO.FileStream fs = new System.IO.FileStream (path, fmode, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None)) {
				try {
					// Truncating to the new length first means no old trailing bytes remain when
					// fmode opens an existing, longer file.
					fs.SetLength (data.Length);
					fs.Write (data, 0, data.Length);
				} catch (System.IO.IOException) {
					// The stream is closed before deleting, so the partly written file can be
					// removed; the I/O error is then rethrown.
					fs.Close ();
					System.IO.File.Delete (path);
					throw;
				}
			}
		}

		protected static byte[] load (string path) {
			Throw.ForNullOrEmpty (path);

			byte[] data = null;
			using (FileStream fs = new FileStream (path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
				data = new byte[fs.Length];
				fs.ReadExactly (data, 0, data.Length);
			}
			return data;
		}
	}
}
