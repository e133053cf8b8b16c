using System;

namespace Agilent.B1500.Library
{
	/// <summary>
	/// 引数チェック処理を付加するためのクラス
	/// </summary>
	public class Throw
	{
		/// <summary>
		/// 引数が、null参照かどうかチェックし、null参照なら例外を飛ばす
		/// </summary>
		/// <param name="value"></param>
		public static void ForNull(object value)
		{
			// Throws without naming the parameter.
			if (value == null)
			{
				throw new ArgumentNullException();
			}
		}

		/// <summary>
		/// 引数が、null参照または空文字列かどうかチェックし、そうならば例外を飛ばす
		/// </summary>
		/// <param name="value"></param>
		public static void ForNullOrEmpty(string value)
		{
			// Null is checked first so the length test never runs on a null string.
			ForNull(value);
			if (value.Length == 0)
			{
				throw new ArgumentException();
			}
		}

		/// <summary>
		/// 配列が、null要素を含むかどうかチェックし、含むならば、引数例外を飛ばす
		/// </summary>
		/// <param name="array"></param>
		public static void ForArrayContainsNull(object[] array)
		{
			// A null array passes; only null elements are rejected.
			if (array != null && (Array.IndexOf(array, null) >= 0))
				throw new ArgumentException();
		}
	}
}
