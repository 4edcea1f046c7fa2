namespace ALVAZA.Resources
{
	/// <summary>Strongly typed access to Resources2947_8_9.resx.</summary>
	internal static class Resources2947_8_9
	{
		private static System.Resources.ResourceManager _resourceManager;

		internal static System.Resources.ResourceManager ResourceManager =>
			_resourceManager ?? (_resourceManager = new System.Resources.ResourceManager("ALVAZA.Resources.Resources2947_8_9", typeof(Resources2947_8_9).Assembly));

		/// <summary>Default command lines of the expert console's Advanced window (one command per line).</summary>
		internal static string CellMonitors => ResourceManager.GetString("CellMonitors");
	}
}
