namespace e1_pripsano
{
	/// <summary>
	/// Verzia balíka.
	/// </summary>
	public static class PluginInfo
	{
		/// <summary>
		/// Package version as a string constant.
		/// </summary>
		public const string PluginVersion = "1.0";
	}
}
