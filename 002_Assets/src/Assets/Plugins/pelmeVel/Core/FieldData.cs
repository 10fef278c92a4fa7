/*
 * Adds a downloadable layout to an item: the layout comes from a wrapper in the init JSON, from a
 * versioned on-disk cache, or from an HTTP download, in that order of preference. Initialize
 * stores any wrapped layout, and for items flagged "priority" that still lack one it starts a
 * download before signalling completion. ConfirmAssets and GetLayout both go through
 * DownloadLayout, which answers through its callback, either at once or later from the HTTP
 * response. Along the way it sets Layout and DataPath, and those two together decide
 * FullyInitialized.
 */
using System;
using System.IO;

using BestHTTP;
using UnityEngine;

public abstract class FieldData : ItemData
{
	public const string DEFAULT_LAYOUT_FILE = "layout.json";

    /// <summary>
    /// True only when the item has a data path and a parsed, non-null layout held in memory.
    /// </summary>
    public override bool FullyInitialized { get { return base.FullyInitialized && Layout != null && !Layout.IsNull; } }
    public abstract string URL { get; }

    protected JSONObject Layout { get; set; }

    protected FieldData() { }

	public override void Initialize(JSONObject json, Callback initFinished = null)
	{
        // Cleared first so a reinitialized item never keeps a layout from its previous JSON.
        Layout = null;

        // A wrapped payload such as {"data": {...}, ...} is kept whole as the layout, and only its
        // inner "data" object is passed on as item fields.
        if (json.HasField("data"))
        {
            Layout = json;
            json = json["data"];
        }

		base.Initialize(json);

		// Only items marked "priority" fetch their layout during init; initFinished then waits for
		// the download and fires whether or not it succeeded.
		if (!FullyInitialized && json.Get("priority", false))
		{
			DownloadLayout(resultCB: delegate (JSONObject result) {
				if (initFinished != null)
				{	initFinished();	}
			});
		}
		else if (initFinished != null)
		{	initFinished();	}
        
	}

    public void ConfirmAssets(Callback<bool> success = null)
    {
        // Reports true exactly when a layout could be obtained from memory, cache or network.
        DownloadLayout(json => 
        {
            if (success != null)
                success(json != null);
        });
    }

	public void GetLayout(Callback<JSONObject> onGet, Callback<float> progress = null)
	{
		DownloadLayout(onGet, progress);
	}

    protected void DownloadLayout(Callback<JSONObject> resultCB = null, Callback<float> progressCB = null)
    {
        // A layout already in memory, from the init wrapper or an earlier call, is returned
        // without touching disk or network.
        if (Layout != null && !Layout.IsNull)
        {
            resultCB(Layout);
            return;
        }

        if (string.IsNullOrEmpty(URL))
        {
            Debug.LogWarning("DownloadLayout() for " + ItemId + " has no DataURL");
            resultCB(null);
            return;
        }

        //check cache
        string cachePath = AssetCacheManager.GetCachePath(GetType(), ItemId);
        // cachePath holds one subfolder per cached version; versionedPath is the folder for the
        // current VersionId.
        string versionedPath = AssetCacheManager.GetCachePath(GetType(), ItemId, VersionId);

        string[] splitUrl = URL.Split(new char[] { '/', '\\' });
        // The cached file name is the URL's last segment, e.g. "fields/a/layout.json" gives
        // versionedPath + "/layout.json".
        string defaultStorLoc = splitUrl[splitUrl.Length - 1];
        string filePath = versionedPath + "/" + defaultStorLoc;

        if (Directory.Exists(cachePath))
        {
            //check that cache data are up-to-date
            string[] cachedVersions = Directory.GetDirectories(cachePath);
            foreach (string dirPath in cachedVersions)
            {
                //check that the file is up-to-date
                string[] dirParts = dirPath.Split(new char[] { '/', '\\' });
                string cacheFolderName = dirParts[dirParts.Length - 1];

                // Each subfolder name must parse as a number; it is compared with VersionId, so a
                // folder "3" serves VersionId 2 or 3 but not 4.
                float cacheFolderVersion = float.Parse(cacheFolderName);
                if (cacheFolderVersion >= VersionId)
                {
                    string configPath = dirPath + '/' + defaultStorLoc;
                    if (File.Exists(configPath))
                    {
                        JSONObject layout = new JSONObject(File.ReadAllText(configPath), false);
                        if (!layout.IsNull)
                        {
                            DataPath = dirPath;
                            Layout = layout;
                            // A valid folder is kept and the loop moves on; if several qualify,
                            // the last one enumerated sets DataPath and Layout.
                            continue;//found the up to date definition directory
                        }
                    }
                }

                //no valid file, wipe out the data file, not our version.
                Debug.Log("Deleting out of data data for " + ItemId + " from folder \"" + cacheFolderName + "\"");
                // Folders of an older version, or without a parsable layout file, are removed with
                // all their contents.
                Directory.Delete(dirPath, true);
            }
            if (!string.IsNullOrEmpty(DataPath) && Layout != null)
            {
                resultCB(Layout);
                return;
            }
        }

        //download file
        string targetURL;
        // URLs starting with "/" or not containing "http" are treated as relative to BaseAssetURL,
        // with a slash added when missing, e.g. "f/a.json" and "/f/a.json" both become
        // BaseAssetURL + "/f/a.json".
        if (URL.StartsWith("/") || !URL.Contains("http"))
        {
            if (!URL.StartsWith("/"))
            {
                targetURL = AssetCacheManager.BaseAssetURL + "/" + URL;
            }
            else
            {
                targetURL = AssetCacheManager.BaseAssetURL + URL;
            }
        }
        else
        {
            targetURL = URL;
        }
        if (String.IsNullOrEmpty(targetURL))
        {
            Debug.LogWarning("No targetURL for " + ItemId);
            resultCB(null);
            return;
        }

        Debug.Log("Downloading layout data for " + ItemId + " from " + targetURL);
        // The response callback runs later; resultCB receives null on no response, a failed status
        // or unparsable text.
        HTTPRequest request = new HTTPRequest(new Uri(targetURL), (originalRequest, response) =>
        {
            if (response == null)
            {
                Debug.LogError("Failed to download item data for " + ItemId + " -> NULL response.");
                resultCB(null);
                return;
            }

            if (!response.IsSuccess)
            {
                Debug.LogError("Failed to download layout for " + ItemId + " -> " + response.StatusCode + ": " + response.Message);
                resultCB(null);
                return;
            }

            JSONObject layout = new JSONObject(response.DataAsText, false);
            if (layout.IsNull)
            {
                Debug.LogError("Downloaded layout data for \"" + ItemId + "\" was invalid!");
                // Invalid data also clears DataPath and Layout, so the item no longer counts as
                // fully initialized.
                DataPath = null;
                Layout = null;
                resultCB(null);
                return;
            }

            // Cache it to disk
            SafeWrite.WriteResult res = SafeWrite.Write(filePath, response.Data, true, true);
            switch (res)
            {
                case SafeWrite.WriteResult.Success:
                    // Only a successful write points DataPath at the new folder; after a failed
                    // write the layout is still used from memory, but FullyInitialized may stay
                    // false.
                    DataPath = versionedPath;
                    break;
                case SafeWrite.WriteResult.DiskFull:
                case SafeWrite.WriteResult.ExceptionWriteBytes:
                    CGlobals.HandleDiskFull( res.ToString() );
                    break;
                default:
                    string error = res.ToString();
                    PopupManager.SpawnError(
                        "fileWriteError",
                        null,
                        2.0f,
                        error
                    );
                    break;
            }
            
            Layout = layout;
            resultCB(Layout);
        });
        // Limits the time allowed to connect to ten seconds.
        request.ConnectTimeout = TimeSpan.FromSeconds(10);
        request.Send();
    }
}
