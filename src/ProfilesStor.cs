/*
 * Manages a folder tree of profiles under a rooted base path, together with a master.db database
 * kept in that same folder. Each profile lives in a folder named from its type as eight hex digits
 * and its GUID in braces, so paths are computed rather than looked up. Operations that create,
 * open, copy or remove profiles first connect lazily to the master database, creating it if absent
 * and recording the product version there. Writable profiles are then switched onto that shared
 * connection under a name unique within the process. Dispose closes the connection, and no new
 * connection is made afterwards.
 */
using System;
using System.IO;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using Agilent.B1500.Library.Schema;

namespace Agilent.B1500.Library
{
	/// <summary>
	/// 存储管理者クラス
	/// </summary>
	public class ProfilesStor : IDisposable
	{
		/// <summary>
		/// 管理者用データベース・ファイル
		/// </summary>
		private const string masterdb = "master.db";

		/// <summary>
		/// ユニークID生成用カウンタ
		/// </summary>
		private static int dbcounter;

		/// <summary>
		/// 基準パス
		/// </summary>
		private string basePath;

		/// <summary>
		/// 管理者用データベース・ファイルのフル・パス
		/// </summary>
		private string dbFile;

		/// <summary>
		/// データベース・コマンドの実行オブジェクト
		/// </summary>
		private DbCommandExecutor dbExecutor;

		/// <summary>
		/// Dispose実行済みフラグ
		/// </summary>
		private bool disposed;

		/// <summary>
		/// 指定したパスを基準として、コンストラクタ
		/// </summary>
		/// <param name="basePath">指定するパス</param>
		public ProfilesStor(string basePath)
		{
			// Null or empty paths are rejected first, then relative ones, so every path derived
			// from basePath is absolute.
			Throw.ForNullOrEmpty(basePath);
			if (!Path.IsPathRooted(basePath))
			{
				throw new ArgumentException();
			}
			this.basePath = basePath;
			// The base folder is created eagerly, but the database connection is deferred to the
			// first SecureConnection call.
			Directory.CreateDirectory(basePath);
			// master.db sits directly in the base folder, beside the type folders.
			this.dbFile = Path.Combine(this.basePath, masterdb);
			this.dbExecutor = null;
			this.disposed = false;
		}

		/// <summary>
		/// データベースに接続されていないとき、管理者用データベースに接続
		/// </summary>
		private void SecureConnection()
		{
			// After Dispose this returns without connecting, and once connected it keeps the same
			// executor, so the database is opened at most once per instance.
			if (disposed) return;
			if (dbExecutor != null) return;
			if (File.Exists(dbFile))
			{
				dbExecutor = DbCommandExecutor.Open(dbFile);
			}
			else
			{
				dbExecutor = DbCommandExecutor.CreateNew(dbFile);
			}
			// This runs on every fresh connection, so an existing master.db gets its version row
			// rewritten to the running product version.
			UpdateProperties(dbExecutor);
		}

		/// <summary>
		/// 基準パスを参照するプロパティ
		/// </summary>
		public string BasePath
		{
			get
			{
				return basePath;
			}
		}

		/// <summary>
		/// IDisposableインターフェースメソッド実装
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// データベース接続の廃棄処理を実行
		/// </summary>
		/// <param name="disposing">Dispose()が呼び出されるとき、true</param>
		private void Dispose(bool disposing)
		{
			if (!disposed)
			{
				// Only an explicit Dispose releases the executor, and disposed is set even when
				// there was nothing to release.
				if (disposing && dbExecutor != null)
				{
					dbExecutor.Dispose();
					dbExecutor = null;
				}
			}
			disposed = true;
		}

		/// <summary>
		/// 指定した種類とIDから、フル・パスを生成し返す
		/// </summary>
		/// <param name="profileType">現在のプロファイルのタイプ</param>
		/// <param name="id">IDを表すGUID</param>
		/// <returns></returns>
		public string GetProfilePath(int profileType, Guid id)
		{
			// This only computes the path; it neither connects nor checks that the folder exists.
			return createProfileFullPath(profileType, id);
		}

		/// <summary>
		/// Profileのときには、トランザクションを実行
		/// </summary>
		/// <returns>トランザクション処理のインスタンスを返す</returns>
		internal ITransaction BeginTransaction()
		{
			// The returned wrapper commits or rolls back on the master database connection that
			// attached profiles share.
			SecureConnection();
			return new Transaction(dbExecutor.BeginTransaction());
		}

		/// <summary>
		/// 指定した種類のプロファイルを新規に作成
		/// </summary>
		/// <param name="profileType">指定するプロファイル種類値</param>
		/// <returns>プロファイルのクラスのインスタンスを返す</returns>
		public Profile CreateProfile(int profileType, Profile[] dependonProfiles, bool ignoreRemoval)
		{
			SecureConnection();
			// The type folder is created first so the new profile's folder has an existing parent,
			// and a fresh GUID makes the profile path distinct from existing ones.
			Directory.CreateDirectory(createTypeFullPath(profileType));
			Guid id = Guid.NewGuid();
			string profileFullPath = createProfileFullPath(profileType, id);
			Profile profile = new Profile(profileFullPath, Profile.Access.ReadWrite, dependonProfiles, ignoreRemoval);
			AttachProfile(profile);
			return profile;
		}

		/// <summary>
		/// プロファイルIDと種類を指定して、プロファイルから情報を取得する
		/// </summary>
		/// <param name="profileType">プロファイルを開く種類値</param>
		/// <param name="profileId">1つのプロファイルを限定するプロファイルID</param>
		/// <param name="profileAccess">取得したプロファイルのIProfileインスタンスのプロパティAccessを設定する</param>
		/// <param name="dependonProfiles">依存しているプロファイルを与える</param>
		/// <param name="ignoreRemoval"></param>
		/// <returns>指定した種類のプロファイルから取得したIProfileインスタンスを返す。見つからないときはnullを返す</returns>
		public Profile OpenProfile(int profileType, Guid profileId, Profile.Access profileAccess, Profile[] dependonProfiles, bool ignoreRemoval)
		{
			SecureConnection();
			string profileFullPath = createProfileFullPath(profileType, profileId);
			Profile profile = null;
			if (Directory.Exists(profileFullPath))
			{
				profile = new Profile(profileFullPath, profileAccess, dependonProfiles, ignoreRemoval);
				// Only writable profiles are attached to the master database, while Read and None
				// profiles get no connection; a missing folder yields null.
				if (profileAccess == Profile.Access.ReadWrite)
				{
					AttachProfile(profile);
				}
			}
			return profile;
		}

		/// <summary>
		/// 指定した種類とプロファイルIDから、IProfileインスタンスを生成する
		/// </summary>
		/// <param name="profileType">該当するプロファイルの種類値</param>
		/// <param name="profileId">プロファイルGUID</param>
		/// <returns>IProfileインスタンスを返す</returns>
		public Profile GetProfile(int profileType, Guid profileId)
		{
			SecureConnection();
			// Uses Access None and no dependencies, so the result is not attached to the database,
			// and it is null if the folder is absent.
			return OpenProfile(profileType, profileId, Profile.Access.None, null, false);
		}

		/// <summary>
		/// 指定した種類のプロファイルを削除する
		/// </summary>
		/// <param name="profileType">削除するプロファイルの種類値</param>
		/// <param name="profileId">削除するプロファイルを限定するプロファイルID</param>
		public void RemoveProfile(int profileType, Guid profileId)
		{
			SecureConnection();
			// Opening with ReadWrite also attaches the profile to the connection, and a missing
			// profile makes this method do nothing.
			Profile profile = OpenProfile(profileType, profileId, Profile.Access.ReadWrite, null, false);
			if (profile != null)
			{
				string profileFullPath;
				string profileRmvFullPath;
				// The profile is disposed before its folder is moved. For a folder named "{guid}"
				// the rename target is "{guid}.rmv", which OpenProfile no longer finds and which
				// does not parse as a GUID.
				using (profile)
				{
					profileFullPath = profile.BasePath;
					profileRmvFullPath = Path.ChangeExtension(profileFullPath, "rmv");
				}
				// ひとまずフォルダ名を変更して、他のプロセスから見えないように
				Directory.Move(profileFullPath, profileRmvFullPath);
				// 名前を変更したフォルダを削除する
				Directory.Delete(profileRmvFullPath, true);
			}
		}

		/// <summary>
		/// 指定したプロファイルをコピーする。拡張子「cpy」の一時フォルダにコピーし、新しいプロファイルのパスにムーブ移動する。
		/// </summary>
		/// <param name="profileType">プロファイルの種類</param>
		/// <param name="profileId">プロファイルのID</param>
		/// <returns>生成されたプロファイルのIDを返す</returns>
		public Guid CopyProfile(int profileType, Guid profileId)
		{
			SecureConnection();
			// This stays Guid.Empty when the source profile does not exist, and that is what
			// callers receive in that case.
			Guid newProfileId = Guid.Empty;
			// Read access leaves the source profile unattached to the database.
			using (Profile profile = OpenProfile(profileType, profileId, Profile.Access.Read, null, false))
			{
				if (profile != null)
				{
					newProfileId = Guid.NewGuid();
					string profileFullPath = profile.BasePath;
					string newProfileFullPath = createProfileFullPath(profileType, newProfileId);
					// The copy is built under "{newguid}.cpy" and moved into place only when
					// complete, so a partial copy never sits at a valid profile path;
					// copyDirectory deletes the partial tree if copying fails.
					string copyingPath = Path.ChangeExtension(newProfileFullPath, "cpy");
					copyDirectory(profileFullPath, copyingPath, true, true);
					Directory.Move(copyingPath, newProfileFullPath);
				}
			}
			return newProfileId;
		}
		/// <summary>
		/// 指定したプロファイルにProfileStorが所属するDBを結びつける
		/// </summary>
		/// <param name="profile">Profileインスタンス</param>
		private void AttachProfile(Profile profile)
		{
			// dbcounter is static, so names run db1, db2 and so on across all instances in the
			// process rather than per store.
			string name = string.Format("db{0}", ++dbcounter);
			profile.SwitchConnection(dbExecutor, name);
		}

		/// <summary>
		/// ディレクトリのコピー
		/// </summary>
		/// <param name="srcPath">Copy元のルートとなるパス</param>
		/// <param name="dstPath">Copy先ののルートとなるパス</param>
		/// <param name="overwrite">Copy先で同名ファイルが存在するとき上書きするならばtrue</param>
		/// <param name="recursive">srcPath及びサブフォルダのすべてをコピーするときはtrue</param>
		private void copyDirectory(string srcPath, string dstPath, bool overwrite, bool recursive)
		{
			// A missing source fails here, before anything is created at the destination.
			if (!Directory.Exists(srcPath))
			{
				throw new DirectoryNotFoundException();
			}
			Directory.CreateDirectory(dstPath);
			// Each recursion level deletes its own target before rethrowing, so a failure deep in
			// the tree ends with the whole destination removed and the original exception
			// propagated.
			try
			{
				// フォルダ内にあるファイルをコピー
				foreach (string name in Directory.GetFiles(srcPath))
				{
					FileInfo fileInfo = new FileInfo(name);
					fileInfo.CopyTo(Path.Combine(dstPath, fileInfo.Name), overwrite);
				}
				// サブフォルダをコピー
				if (recursive)
				{
					foreach (string name in Directory.GetDirectories(srcPath))
					{
						DirectoryInfo directoryInfo = new DirectoryInfo(name);
						copyDirectory(name, Path.Combine(dstPath, directoryInfo.Name), overwrite, recursive);
					}
				}
			}
			catch
			{
				// もし例外が発生したのならば、dstPath以下のフォルダを削除して例外を上げる
				Directory.Delete(dstPath, true);
				throw;
			}
		}

		/// <summary>
		/// 指定したプロファイルのIDを取得する
		/// </summary>
		/// <param name="profile">IDを取得するプロファイル</param>
		/// <returns>プロファイルのフォルダ名から得たGUIDを返す</returns>
		public Guid GetProfileId(Profile profile)
		{
			Throw.ForNull(profile);
			Guid guid = Guid.Empty;
			if (profile != null)
			{
				// The GUID comes from the profile folder's own name, the braced form made by
				// createProfilePath; a name that is not a GUID raises ArgumentException wrapping
				// the parse error.
				string idName = Path.GetFileName(profile.BasePath);
				try
				{
					guid = new Guid(idName);
				}
				catch (Exception e)
				{
					throw new ArgumentException(string.Empty, e);
				}
			}
			else
			{
				throw new ArgumentNullException();
			}
			return guid;
		}

		/// <summary>
		/// プロファイルを参照するためのプロファイルID
		/// </summary>
		/// <param name="profileType">参照するプロファイルの種類値</param>
		/// <returns>参照先の種類値でプロファイルIDを列挙して返す</returns>
		public Guid[] GetProfileIds(int profileType)
		{
			string typePath = createTypeFullPath(profileType);
			// A missing type folder yields an empty array rather than null.
			Guid[] ids = new Guid[] { };
			if (Directory.Exists(typePath))
			{
				// The wildcard narrows the results to brace-wrapped, GUID-shaped names, and any
				// name that still fails to parse, such as a renamed "{guid}.rmv", is silently
				// skipped.
				string[] profilePaths = Directory.GetDirectories(typePath, "{????????-????-????-????-????????????}");
				ArrayList tmpIds = new ArrayList(profilePaths.Length);
				Array.ForEach<string>(profilePaths, delegate(string path)
				{
					string name = Path.GetFileName(path);
					try
					{
						tmpIds.Add(new Guid(name));
					}
					catch
					{
					}
				});
				ids = new Guid[tmpIds.Count];
				tmpIds.CopyTo(ids);
			}
			return ids;
		}


		/// <summary>
		/// アプリケーションバージョンの取得
		/// </summary>
		/// <returns></returns>
		public static string GetWorkingProductVersion()
		{
			// Public access to the same value that UpdateProperties stores in master.db.
			return GetProductVersion();
		}

		/// <summary>
		/// 指定した種類に割り当てられた相対パス取得
		/// </summary>
		/// <param name="profileType">指定するプロファイル種類値</param>
		/// <returns>指定した種類に割り当てられた相対パス</returns>
		private static string createTypePath(int profileType)
		{
			// Type 26 becomes "$0000001a"; x8 formats the int's bits, so -1 becomes "$ffffffff".
			return string.Format("${0:x8}", profileType);
		}

		/// <summary>
		/// 指定した種類に割り当てられたフル・パス取得
		/// </summary>
		/// <param name="profileType">指定するプロファイル種類値</param>
		/// <returns>指定した種類に割り当てられたフル・パス</returns>
		private string createTypeFullPath(int profileType)
		{
			return Path.Combine(basePath, createTypePath(profileType));
		}

		/// <summary>
		/// 指定した種類とプロファイルIDによって割り当てられた相対パスを取得
		/// </summary>
		/// <param name="profileType">指定するプロファイル種類値</param>
		/// <param name="profileId">プロファイルIDを表現するGUID</param>
		/// <returns>指定した種類とプロファイルIDによって割り当てられた相対パス</returns>
		private static string createProfilePath(int profileType, Guid profileId)
		{
			// Joins the type folder and the braces GUID form with the platform's separator, for
			// example "$0000001a/{...}", which GetProfileId and GetProfileIds parse back.
			return Path.Combine(createTypePath(profileType), profileId.ToString("B"));
		}

		/// <summary>
		/// 指定した種類とプロファイルIDによって割り当てられたフル・パスを取得
		/// </summary>
		/// <param name="profileType">指定するプロファイル種類値</param>
		/// <param name="profileId">プロファイルIDを表現するGUID</param>
		/// <returns>指定した種類とプロファイルIDによって割り当てられたフル・パス</returns>
		private string createProfileFullPath(int profileType, Guid profileId)
		{
			return Path.Combine(basePath, createProfilePath(profileType, profileId));
		}

		/// <summary>
		/// プロパティ・テーブルの書き込み
		/// </summary>
		/// <param name="dbExecutor">書き込みを実行するコマンド・エグゼキュータ</param>
		private static void UpdateProperties(DbCommandExecutor dbExecutor)
		{
			string versionKey = "version";
			string version = GetProductVersion();
			// IF NOT EXISTS lets this run against both newly created and existing databases.
			string tableCreationCommand = @"CREATE TABLE IF NOT EXISTS properties( 
                                   key     TEXT PRIMARY KEY, 
                                   value   TEXT NOT NULL
                                 );";
			// The version row is replaced by a delete followed by an insert, and single quotes in
			// the key and value are doubled so they stay inside the SQL literals.
			string updatePropertyCommand = string.Format(@"DELETE FROM properties WHERE key='{0}';
                                                  INSERT INTO properties(key, value ) VALUES('{0}','{1}');",
														versionKey.Replace("'", "''"), version.Replace("'", "''"));
			dbExecutor.ExecuteNonQuery(tableCreationCommand);
			dbExecutor.ExecuteNonQuery(updatePropertyCommand);
		}

		/// <summary>
		/// このアセンブリの製品バージョンを取得する
		/// </summary>
		private static string GetProductVersion()
		{
			string path = Assembly.GetExecutingAssembly().Location;
			FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
			string[] versionParts = info.ProductVersion.Split('.');
			return string.Format("A.{0}.{1}", versionParts[0], versionParts[1]);
		}
	}
}
