/*
 * Fixed English texts for the user interface. Each property returns a constant string, with no
 * lookup and no culture involved. The first one uses nameof, which yields the member's own name as
 * its text.
 */
namespace BaseLibS.Util {
	/// <summary>
	/// User interface texts.
	/// </summary>
	public static class Loc {
		public static string MaxQuant => nameof(MaxQuant);
		public static string Version => "Version";
		public static string File => "File";
		public static string Exit => "Exit";
		public static string Help => "Help";
		public static string Tools => "Tools";
		public static string Window => "Window";
		public static string Session => "Session";
		public static string RenameSession => "Rename session";
		public static string HorizontalVerticalOrientation => "Horizontal/vertical orientation";
		public static string PleaseSelectSomeRows => "Please select some rows.";
		public static string PleaseConfirm => "Please confirm";
		public static string DoYouReallyWantToExit => "Do you really want to exit?";
	}
}
