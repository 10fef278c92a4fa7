using System.Collections;
using UnityEngine;

namespace StandaloneEditor
{
    // The editors' window around the FileBrowser plugin: shown while Active, it hands the user's pick (a full path,
    // or null when cancelled) to the pending GetFile/GetFolder callback.
    public class FileBrowserComponent : CBaseComponent
    {
        public FileBrowser Browser { get; private set; }
        public bool Active { get; set; }

        // Where the plugin's window sits on screen.
        private Rect m_WindowRect;
        private Callback<string> m_OnPicked;

        public static FileBrowserComponent SpawnBrowser(string path = null)
        {
            return SpawnBrowser(path, new Rect(Screen.width * 0.1f, Screen.height * 0.1f, Screen.width * 0.8f, Screen.height * 0.8f), FileBrowser.SelectionType.File);
        }

        public static FileBrowserComponent SpawnBrowser(string path, Rect windowRect, FileBrowser.SelectionType selectionType)
        {
            FileBrowserComponent fb = new GameObject("FileBrowser").AddComponent<FileBrowserComponent>();
            fb.m_WindowRect = windowRect;
            fb.Browser = new FileBrowser(path, selectionType);
            return fb;
        }

        private void OnGUI()
        {
            if (!Active)
            {
                return;
            }

            GUILayout.BeginArea(m_WindowRect);
            bool done = Browser.draw();
            GUILayout.EndArea();
            if (!done)
            {
                return;
            }

            Active = false;
            string result = Browser.Output != null ? Browser.Output.Info.FullName : null;
            Debug.Log("FileBrowserComponent.OnGUI() --> \"" + Browser.heading + "\" picked " + (result ?? "nothing"));

            Callback<string> onPicked = m_OnPicked;
            m_OnPicked = null;
            if (onPicked != null)
            {
                onPicked(result);
            }
        }

        public void GetFile(string path, Callback<string> onPicked, string extension = null)
        {
            Open(path, FileBrowser.SelectionType.File, extension, onPicked);
        }

        public void GetFolder(string path, Callback<string> onPicked)
        {
            Open(path, FileBrowser.SelectionType.Folder, null, onPicked);
        }

        public IEnumerator coGetFile(string path, Callback<string> onPicked, string extension = null)
        {
            GetFile(path, onPicked, extension);
            while (Active)
            {
                yield return null;
            }
        }

        public IEnumerator coGetFolder(string path, Callback<string> onPicked)
        {
            GetFolder(path, onPicked);
            while (Active)
            {
                yield return null;
            }
        }

        // A browser picks one kind of entry, so a request for the other kind gets a new one, keeping the caller's heading.
        private void Open(string path, FileBrowser.SelectionType selectionType, string extension, Callback<string> onPicked)
        {
            if (Browser.selectionType != selectionType)
            {
                FileBrowser browser = new FileBrowser(path, selectionType);
                browser.heading = Browser.heading;
                browser.showSearch = Browser.showSearch;
                Browser = browser;
            }
            else
            {
                Browser.SetDirectory(path);
            }

            Browser.searchPattern = string.IsNullOrEmpty(extension) ? "*" : "*" + extension;
            m_OnPicked = onPicked;
            Active = true;
        }
    }
}
