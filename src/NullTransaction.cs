/*
 * A transaction whose Commit and Rollback do nothing.
 */
namespace Agilent.B1500.Library
{
	/// <summary>
	/// NULLトランザクション
	/// 用途：トランザクションチェックを省略したいときに呼び出し可能
	/// </summary>
	public class NullTransaction : ITransaction
	{
		public void Commit()
		{
		}
		public void Rollback()
		{
		}
	}
}
