namespace Agilent.B1500.Library
{
	/// <summary>
	/// プライベートなプロファイルのタイプ
	/// </summary>
	public enum PrivateProfileType
	{
		/// <summary>
		/// 共通の
		/// </summary>
		CommonShared,

		/// <summary>
		/// 自己で完結している
		/// </summary>
		SelfContained
	}
}
