/*
 * Ends a DbCommandExecutor transaction, either committing it or rolling back.
 */
namespace Agilent.B1500.Library.Schema {
	public interface IDbTransaction {
		void Commit ();
		void Rollback ();
	}
}
