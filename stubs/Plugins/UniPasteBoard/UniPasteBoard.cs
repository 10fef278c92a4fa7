// Stand-in for the UniPasteBoard clipboard plugin: the clipboard is a string kept in memory.
public class UniPasteBoard
{
	static string s_ClipBoard = string.Empty;

	public static void SetClipBoardString(string text)
	{
		s_ClipBoard = text;
	}
}
