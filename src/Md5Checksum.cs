/*
 * Computes the lowercase hex MD5 digest of a byte array; each hash byte becomes two hex digits, so
 * the 16-byte hash yields 32 characters, and null input yields an empty string.
 */
using System.Text;
using System.Security.Cryptography;

namespace Agilent.B1500.Library
{
	public class Md5Checksum
	{
		static private string BytesToHexString(byte[] bytes)
		{
			StringBuilder hash = new StringBuilder();
			for (int i = 0; i < bytes.Length; i++)
			{
				// "x2" pads to two lowercase digits, for example 10 gives "0a".
				hash.Append(bytes[i].ToString("x2"));
			}
			return hash.ToString();
		}

		/// <summary>
		/// Return a MD5 checksum as hex digest.
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		static public string HexDigest(byte[] data)
		{
			if (data == null)
			{
				return string.Empty;
			}
			using (System.Security.Cryptography.MD5CryptoServiceProvider md5Hasher = new System.Security.Cryptography.MD5CryptoServiceProvider())
			{
				return BytesToHexString(md5Hasher.ComputeHash(data));
			}
		}
	}
}
