/*
 * Wraps the SqliteDataReader that DbCommandExecutor.ExecuteQuery opens and passes each call
 * straight through to it. Disposing this wrapper disposes that reader only.
 */
using System;
using Microsoft.Data.Sqlite;

namespace Agilent.B1500.Library.Schema {
	/// <summary>
	/// Forward-only rows of one query.
	/// </summary>
	public sealed class DbDataReader : IDisposable {
		private readonly SqliteDataReader reader;

		internal DbDataReader (SqliteDataReader reader) {
			this.reader = reader;
		}

		/// <summary>
		/// Returns false once the rows run out, and must return true before any Get call.
		/// </summary>
		public bool Read () {
			return reader.Read ();
		}

		public string GetString (int ordinal) {
			return reader.GetString (ordinal);
		}

		public int GetInt32 (int ordinal) {
			return reader.GetInt32 (ordinal);
		}

		public bool IsDBNull (int ordinal) {
			return reader.IsDBNull (ordinal);
		}

		public void Dispose () {
			reader.Dispose ();
		}
	}
}
