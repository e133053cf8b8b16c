using Agilent.B1500.Library.Schema;

namespace Agilent.B1500.Library
{
	/// <summary>
	/// データベースのトランザクションをベースに、プロファイル用に拡張したクラス
	/// </summary>
	public class Transaction:ITransaction
	{
		/// <summary>
		/// トランザクション・インスタンス
		/// </summary>
		private readonly IDbTransaction transaction;

		/// <summary>
		/// 指定したトランザクションのインスタンスでTransactionを構築
		/// </summary>
		/// <param name="transaction">トランザクション・インスタンス</param>
		public Transaction(IDbTransaction transaction)
		{
			// The wrapped transaction is kept as given and used for both Commit and Rollback.
			this.transaction = transaction;
		}

		/// <summary>
		/// コミット命令を下す
		/// </summary>
		public void Commit()
		{
			transaction.Commit();
		}

		/// <summary>
		/// ロールバック命令を下す（結果は、コミット命令を下されるまで保存されず、そのため、ステート・マシンの状態変化も廃棄される）
		/// </summary>
		public void Rollback()
		{
			// Discards the uncommitted changes, along with the state machine changes made within
			// the transaction.
			transaction.Rollback();
		}
	}
}
