namespace Agilent.B1500.Library.Schema {
	public static class TableSchema {
		/// <summary>
		/// The tables of a profile.db. A module's row holds its id, its class id, its properties,
		/// the stored file path (NULL for a module saved here, whose path follows from the rest)
		/// and the MD5 digest of its image.
		/// </summary>
		public const string ModuleTables =
			"CREATE TABLE modules(guid TEXT PRIMARY KEY, class TEXT NOT NULL, properties INTEGER NOT NULL, path TEXT, md5sum TEXT);" +
			"CREATE TABLE dependencies(parent TEXT NOT NULL, child TEXT NOT NULL);";
	}
}
