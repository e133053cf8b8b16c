namespace Agilent.B1500.Library
{
	/// <summary>
	/// プロファイルのトランザクションの共通インターフェース
	/// </summary>
	public interface ITransaction
	{
		/// <summary>
		/// トランザクション的に保存する
		/// </summary>
		void Commit();

		/// <summary>
		/// トランザクション的に保存しない
		/// </summary>
		void Rollback();
	}
}
