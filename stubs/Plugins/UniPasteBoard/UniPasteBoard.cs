// Stand-in for the UniPasteBoard clipboard plugin: the text goes to the device's clipboard, the engine's GUIUtility.systemCopyBuffer.
public class UniPasteBoard
{
	public static void SetClipBoardString(string text)
	{
		UnityEngine.GUIUtility.systemCopyBuffer = text;
	}
}
