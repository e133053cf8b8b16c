using System;
using Microsoft.Data.Sqlite;

namespace Agilent.B1500.Library.Schema {
	/// <summary>
	/// One SQLite connection to one database file. Commands run while a transaction is open take
	/// part in it; Transacted, Committed and Rollbacked tell when one begins and ends.
	/// </summary>
	public sealed class DbCommandExecutor : IDisposable {
		private SqliteConnection connection;
		private SqliteTransaction transaction;

		public event EventHandler Transacted;
		public event EventHandler Committed;
		public event EventHandler Rollbacked;

		private DbCommandExecutor (string path, SqliteOpenMode mode) {
			string source = new SqliteConnectionStringBuilder { DataSource = path, Mode = mode, Pooling = false }.ToString ();
			connection = new SqliteConnection (source);
			connection.Open ();
		}

		/// <summary>
		/// Opens an existing database file; a missing file throws rather than being created.
		/// </summary>
		public static DbCommandExecutor Open (string path) {
			return new DbCommandExecutor (path, SqliteOpenMode.ReadWrite);
		}

		public static DbCommandExecutor CreateNew (string path) {
			return new DbCommandExecutor (path, SqliteOpenMode.ReadWriteCreate);
		}

		public static void Compact (string path) {
			using (DbCommandExecutor executor = Open (path)) {
				executor.ExecuteNonQuery ("VACUUM;");
			}
		}

		public void Dispose () {
			if (connection != null) {
				connection.Dispose ();
				connection = null;
			}
		}

		/// <summary>
		/// Runs every statement of the text.
		/// </summary>
		public int ExecuteNonQuery (string sql) {
			using (SqliteCommand command = createCommand (sql)) {
				return command.ExecuteNonQuery ();
			}
		}

		/// <summary>
		/// The command stays undisposed, since the reader still steps through its statement.
		/// </summary>
		public DbDataReader ExecuteQuery (string sql) {
			return new DbDataReader (createCommand (sql).ExecuteReader ());
		}

		public object ExecuteScalar (string sql) {
			using (SqliteCommand command = createCommand (sql)) {
				return command.ExecuteScalar ();
			}
		}

		public IDbTransaction BeginTransaction () {
			transaction = connection.BeginTransaction ();
			raise (Transacted);
			return new DbTransaction (this, transaction);
		}

		private SqliteCommand createCommand (string sql) {
			SqliteCommand command = connection.CreateCommand ();
			command.CommandText = sql;
			command.Transaction = transaction;
			return command;
		}

		private void raise (EventHandler handler) {
			if (handler != null) {
				handler (this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Only the first Commit or Rollback takes effect; later calls do nothing.
		/// </summary>
		private sealed class DbTransaction : IDbTransaction {
			private DbCommandExecutor executor;
			private SqliteTransaction transaction;

			public DbTransaction (DbCommandExecutor executor, SqliteTransaction transaction) {
				this.executor = executor;
				this.transaction = transaction;
			}

			public void Commit () {
				if (end ()) {
					transaction.Commit ();
					executor.raise (executor.Committed);
				}
			}

			public void Rollback () {
				if (end ()) {
					transaction.Rollback ();
					executor.raise (executor.Rollbacked);
				}
			}

			private bool end () {
				if (executor.transaction != transaction) {
					return false;
				}
				executor.transaction = null;
				return true;
			}
		}
	}
}
