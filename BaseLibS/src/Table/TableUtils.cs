namespace BaseLibS.Table {
	/// <summary>
	/// Standard column widths (in pixels) of table views.
	/// </summary>
	public static class TableUtils {
		public const int MinColumnWidth = 50;
		public const int StandardNumColumnWidth = 100;
	}
}
