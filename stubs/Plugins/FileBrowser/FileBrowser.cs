// Stand-in for the runtime FileBrowser (an OnGUI file picker) that FileBrowserComponent wraps: lists the real folders and files of a directory and draws nothing; the user's pick arrives through Select.
using System;
using System.IO;
using System.Linq;

public class FileBrowser
{
	public enum SelectionType { File, Folder }

	public class FileInformation
	{
		public readonly FileSystemInfo Info;

		public FileInformation(FileSystemInfo info)
		{
			Info = info;
		}
	}

	public string heading = string.Empty;
	public bool showSearch = true;
	public string searchPattern = "*";
	public readonly SelectionType selectionType;
	bool m_Done;

	/// <summary>The folder the browser shows (the host and tests read it).</summary>
	public DirectoryInfo CurrentDirectory { get; private set; }
	public FileInformation Output { get; private set; }

	public FileBrowser(string directory, SelectionType selectionType)
	{
		this.selectionType = selectionType;
		SetDirectory(directory);
	}

	/// <summary>The real files of CurrentDirectory that match searchPattern, by name (the host and tests read them).</summary>
	public FileInfo[] Files
	{
		get { return CurrentDirectory.Exists ? CurrentDirectory.GetFiles(searchPattern).OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToArray() : new FileInfo[0]; }
	}

	public void SetDirectory(string directory)
	{
		CurrentDirectory = new DirectoryInfo(Path.GetFullPath(string.IsNullOrEmpty(directory) ? "." : directory));
		Output = null;
		m_Done = false;
	}

	// True once the user has picked (Output set) or cancelled (Output null).
	public bool draw()
	{
		return m_Done;
	}

	/// <summary>The host and tests call this for the user's pick, as a click would: a folder or file (a name in CurrentDirectory or a full path) opens the folder or picks it as SelectionType allows; null cancels.</summary>
	public void Select(string path)
	{
		if (path == null)
		{
			Output = null;
			m_Done = true;
			return;
		}
		string full = Path.GetFullPath(Path.Combine(CurrentDirectory.FullName, path));
		if (Directory.Exists(full))
		{
			if (selectionType == SelectionType.Folder)
			{
				Output = new FileInformation(new DirectoryInfo(full));
				m_Done = true;
			}
			else
				CurrentDirectory = new DirectoryInfo(full);
		}
		else if (File.Exists(full) && selectionType == SelectionType.File)
		{
			Output = new FileInformation(new FileInfo(full));
			m_Done = true;
		}
		else
			throw new ArgumentException("FileBrowser.Select() --> nothing to pick at " + full);
	}
}
