namespace Agilent.B1500.Library
{
	/// <summary>
	/// モジュール認識から情報を受け取る＊だけ＊
	/// </summary>
	public interface IModuleLoadable
	{
		/// <summary>
		/// モジュール認識情報を受け取る
		/// </summary>
		ModuleIdentity ModuleIdentity
		{
			// Write-only, so implementers receive the module identity but do not expose it.
			set;
		}
	}
}
