/*
 * Manages on-device asset storage: it resolves the asset host, fetches and unpacks a versioned
 * data archive, seeds the cache from a bundled zip, drives loading of every data class, and
 * downloads single files and images into an etc folder. A LoadAssetLists call queues its
 * callbacks, and only the first queued caller starts work: it either downloads data.zip or reuses
 * the extracted data, then loads localization, warms the cache and runs LoadAllServerLists as a
 * coroutine. That coroutine loads each data class, runs EnsureShooters through QueuedCoroutines,
 * polls progress, and ends in FinishLoadAssetLists, which fires and drains the queue. Per-type
 * load states and data paths sit in two static dictionaries shared through GetState/SetState and
 * GetDataPath/SetDataPath. Every root path ends in NetworkManager.BuildMode, so each build mode
 * gets its own folders.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Ionic.Zip;
using BestHTTP;
using UnityEngine;

public static class AssetCacheManager {
	public delegate void DownloadProgressUpdate(float progress, string status);
	/// <summary>
	/// Raised by LoadAllServerLists with progress from 0 to 1 and the current status text, which is
	/// null when no message applies.
	/// </summary>
	public static event DownloadProgressUpdate downloadProgressUpdateEvent;
	public static float DownloadProgress { get; private set; }
	public static string DownloadStatus { get; private set; }
	
	/// <summary>
	/// Load state per data class, keyed by its Type; a missing key reads as PreLoading. The host
	/// lookup records its own state under typeof(AssetCacheManager).
	/// </summary>
	private static readonly Dictionary<Type, State> mStates = new Dictionary<Type, State>();
	/// <summary>
	/// Per-type map from id to path, filled by SetDataPath and emptied only by the full ClearCache.
	/// </summary>
	private static readonly Dictionary<Type, Dictionary<string, string>> mDataPaths = new Dictionary<Type, Dictionary<string, string>>();
	
	/// <summary>
	/// Set only by RefreshAssetHost from ConfigData.AssetsHost; relative download urls and data.zip
	/// are resolved against it.
	/// </summary>
	public static string BaseAssetURL { get; private set; }
	public static string BaseTempPath { get { return RootTempPath + "/Temp"; } }
	public static string BaseCachePath { get { return RootDataPath + "/Cache"; } }
	public static string BaseDataCachePath { get { return RootDataPath + "/Data"; } }
	public static string BaseSavePath { get { return RootConfigPath + "/Save"; } }
	
	/// <summary>
	/// Each root is recomputed on every read from Unity's platform folders plus the build mode; the
	/// temp and data roots both sit under temporaryCachePath and are kept apart by their Temp,
	/// Cache and Data subfolders, while saves sit under persistentDataPath.
	/// </summary>
	public static string RootTempPath { get { return Application.temporaryCachePath + '/' + NetworkManager.BuildMode; } }
	public static string RootConfigPath { get { return Application.persistentDataPath + '/' + NetworkManager.BuildMode; } }
	public static string RootDataPath { get { return Application.temporaryCachePath + '/' + NetworkManager.BuildMode; } }

	/// <summary>
	/// Combined with the build mode, this PlayerPrefs key stores the ConfigData.ActiveVersion whose
	/// data.zip was last extracted without an exception.
	/// </summary>
	public const string SAVED_VERSION_KEY = "saved_version";

	public const uint MAX_RECONNECTS = 3;

	/// <summary>
	/// Callers waiting on LoadAssetLists as completion/progress pairs; a non-empty list marks a
	/// load in flight, and FinishLoadAssetLists drains it.
	/// </summary>
	private static readonly List<KeyValuePair<Callback, Callback<float>>> mLoadAssetListsCallbacks = new List<KeyValuePair<Callback, Callback<float>>>();
	/// <summary>
	/// Callbacks waiting on each in-flight DownloadAndCache url, keyed by the url exactly as passed
	/// in; repeat requests for a key that is present join the list instead of starting a second
	/// download.
	/// </summary>
	private static readonly Dictionary<string, List<KeyValuePair<Callback<string>, Callback<float>>>> mDownloadAndCacheCallbacks = new Dictionary<string, List<KeyValuePair<Callback<string>, Callback<float>>>>();
	private static readonly Dictionary<string, List<KeyValuePair<Callback<Texture2D>, Callback<float>>>> mDownloadAndCacheImageCallbacks = new Dictionary<string, List<KeyValuePair<Callback<Texture2D>, Callback<float>>>>();
	
	/// <summary>
	/// Root for files cached by DownloadAndCache and DownloadAndCacheImage, which mirror each url's
	/// path below the host.
	/// </summary>
	public static string mBaseEtcPath { get { return BaseCachePath + "/etc"; } }
	
	/// <summary>
	/// Copies the configured asset host into BaseAssetURL and tracks the lookup in this class's own
	/// state entry. A call made while that state is Loading returns at once without invoking
	/// postcb. With autoCheckAssets, postcb is handed to LoadAssetLists and runs when that load
	/// finishes; otherwise it runs immediately, on failure as well.
	/// </summary>
	public static void RefreshAssetHost(Callback postcb = null, bool autoCheckAssets = true)
	{
		if (GetState(typeof(AssetCacheManager)) == State.Loading)
		{
			return;
		}
		SetState(typeof(AssetCacheManager), State.Loading);
		// A null host leaves BaseAssetURL unchanged and marks the state Failed, which
		// WaitForAssetHost logs.
		if (ConfigData.AssetsHost != null)
		{
			BaseAssetURL = ConfigData.AssetsHost;
			SetState(typeof(AssetCacheManager), State.Loaded);
			if (autoCheckAssets)
			{
				LoadAssetLists(postcb);
				return;
			}
			if (postcb != null)
			{
				postcb();
			}
		}
		else
		{
			Debug.LogError(ConfigData.AssetsHost);
			SetState(typeof(AssetCacheManager), State.Failed);
			Debug.LogWarning("Error loading BaseAssetURL from server using config.list.");
			if (postcb != null)
			{
				postcb();
			}
		}
	}

	/// <summary>
	/// Deletes one type's whole cache folder, e.g. Cache/shooterdata for typeof(ShooterData), with
	/// every id and version below it; in-memory state is untouched.
	/// </summary>
	public static void ClearCache(Type type)
	{
		string destination = GetCachePath(type);
		if (Directory.Exists(destination))
		{
			Directory.Delete(destination, true);
		}
	}
	
	/// <summary>
	/// Seeds the cache from Prewarm.zip in streaming assets only when the Cache folder is missing
	/// and the build mode is not EDITOR. The folder is created before the asynchronous read, so a
	/// failed or partial extract is not retried by later calls. onDone runs in every branch:
	/// synchronously when skipped, otherwise from the finally block after the read.
	/// </summary>
	public static void WarmCache(Callback onDone)
	{
		if (!Directory.Exists(BaseCachePath) && NetworkManager.BuildMode != "EDITOR")
		{
			Debug.Log("< - - - - - Attempting to unpack Prewarm.zip from streaming assets and into the cache directory.");
			Directory.CreateDirectory(BaseCachePath);
			string prewarmPath = Application.streamingAssetsPath + "/Prewarm.zip";
			// The read goes through WWW rather than File, which also handles streaming-asset
			// locations that are not plain file paths; CoroutineSlave.Wait calls back once the
			// request completes.
			CoroutineSlave.Wait(new WWW(prewarmPath), delegate(WWW prewarmZip)
			{
				try
				{
					// An unfinished or empty result falls through to the warning below; the
					// returns inside the try still pass through finally, so onDone also fires on
					// success.
					if (prewarmZip.isDone && prewarmZip.bytes.Length > 0)
					{
						using (MemoryStream prewarmZipStream = new MemoryStream(prewarmZip.bytes, false))
						{
							using (ZipFile prewarmZipFolder = ZipFile.Read(prewarmZipStream))
							{
								try
								{
									ExtractInside(prewarmZipFolder, BaseCachePath);
									Debug.Log("< - - - - - Successfully unpacked Prewarm.zip to the cache directory.");
									return;
								}
								catch (IOException ioExp)
								{
									// Disk-full is recognized by the exception message text and
									// routed to the shared handler instead of the error log.
									if (ioExp.Message.Contains("Disk full"))
									{
										CGlobals.HandleDiskFull("prewarm.zip");
										return;
									}
									Debug.LogError("Error extracting Prewarm.zip from \"" + prewarmPath + "\" -> IOException: " + ioExp.Message);
									return;
								}
							}
						}
					}
					Debug.LogWarning("Error extracting Prewarm.zip from \"" + prewarmPath + "\" -> Prewarm.zip couldn't be loaded.");
				}
				catch (Exception exp)
				{
					Debug.LogWarning("Error extracting Prewarm.zip from \"" + prewarmPath + "\" -> " + exp.Message);
				}
				finally
				{
					if (onDone != null)
					{
						onDone();
					}
				}
			});
		}
		else if (onDone != null)
		{
			onDone();
		}
	}

	/// <summary>
	/// Removes one id's folder with all its versions; the id is normalized as in GetCachePath(type,
	/// id), so "Foo-Bar" removes .../foo_bar.
	/// </summary>
	public static void ClearCache(Type type, string id)
	{
		string destination = GetCachePath(type, id);
		if (Directory.Exists(destination))
		{
			Directory.Delete(destination, true);
		}
	}

	/// <summary>
	/// Leaves an empty Cache folder and forgets all recorded states, data paths and the lists held
	/// by five data classes. Data under BaseDataCachePath and the saved version key survive, so a
	/// redownload may reuse the extracted data.zip, and because Cache now exists WarmCache will not
	/// unpack Prewarm.zip again. With redownload, cb waits for LoadAssetLists; otherwise it runs at
	/// once.
	/// </summary>
	public static void ClearCache(bool redownload = true, Callback cb = null)
	{
		if (Directory.Exists(BaseCachePath))
		{
			Directory.Delete(BaseCachePath, true);
		}
		Directory.CreateDirectory(BaseCachePath);
		
		mStates.Clear();
		mDataPaths.Clear();

		MultifieldData.ClearLevelsList();
		ShooterData.ClearShooterList();
		TierData.ClearTierList();
		TauntData.ClearTauntsList();
		GachaData.ClearGachasList();
		
		if (redownload)
		{
			LoadAssetLists(cb);
		}
		else if (cb != null)
		{
			cb();
		}
	}

	/// <summary>
	/// Empties the folder holding user.sav and user.feed and recreates it empty.
	/// </summary>
	public static void ClearSaves()
	{
		if (Directory.Exists(BaseSavePath))
		{
			Directory.Delete(BaseSavePath, true);
		}
		Directory.CreateDirectory(BaseSavePath);
	}

	/// <summary>
	/// Deleting this folder makes the next LoadAssetLists download data.zip again, since reuse
	/// requires the folder to exist.
	/// </summary>
	public static void ClearDataCache()
	{
		if (Directory.Exists(BaseDataCachePath))
		{
			Directory.Delete(BaseDataCachePath, true);
		}
		Directory.CreateDirectory(BaseDataCachePath);
	}

	/// <summary>
	/// GetTempPath builds paths under this folder but never creates them.
	/// </summary>
	public static void ClearTemp()
	{
		if (Directory.Exists(BaseTempPath))
		{
			Directory.Delete(BaseTempPath, true);
		}
		Directory.CreateDirectory(BaseTempPath);
	}
	
	/// <summary>
	/// Types never set read as PreLoading, so after a full ClearCache nothing reports Loaded or
	/// Failed.
	/// </summary>
	public static State GetState(Type type)
	{
		if (!mStates.ContainsKey(type))
		{
			return State.PreLoading;
		}

		return mStates[type];
	}
	
	/// <summary>
	/// Adds or overwrites; entries are only removed by the full ClearCache.
	/// </summary>
	public static void SetState(Type type, State state)
	{
		if (!mStates.ContainsKey(type))
		{
			mStates.Add(type, state);
			return;
		}

		mStates[type] = state;
	}
	
	/// <summary>
	/// Returns null when either the type or the id has never been set.
	/// </summary>
	public static string GetDataPath(Type type, string id)
	{
		if (!mDataPaths.ContainsKey(type) || !mDataPaths[type].ContainsKey(id))
		{
			return null;
		}

		return mDataPaths[type][id];
	}
	
	public static void SetDataPath(Type type, string id, string path)
	{
		if (!mDataPaths.ContainsKey(type))
		{
			mDataPaths.Add(type, new Dictionary<string, string>());
		}
		if (!mDataPaths[type].ContainsKey(id))
		{
			mDataPaths[type].Add(id, path);
			return;
		}

		mDataPaths[type][id] = path;
	}
	
	/// <summary>
	/// Builds a path below the Data folder and creates its parent folders, so filename may contain
	/// subfolders: "a/b.txt" creates Data/a and returns Data/a/b.txt. The file itself is not
	/// created.
	/// </summary>
	public static string GetDataCacheFile(string filename)
	{
		string path = BaseDataCachePath + '/' + filename;
		// Cutting at the last slash leaves the parent folder of the joined path.
		string directory = path.Remove(path.LastIndexOf('/'));
		if (!Directory.Exists(directory))
		{
			Directory.CreateDirectory(directory);
		}
		return path;
	}

	/// <summary>
	/// Save file path in the Save folder, which is created if missing; the file is not.
	/// </summary>
	public static string GetSaveFile()
	{
		string path = BaseSavePath + '/' + "user.sav";
		string directory = path.Remove(path.LastIndexOf('/'));
		if (!Directory.Exists(directory))
		{
			Directory.CreateDirectory(directory);
		}
		return path;
	}
	
	public static string GetActivityFeedFile()
	{
		string path = BaseSavePath + '/' + "user.feed";
		string directory = path.Remove(path.LastIndexOf('/'));
		if (!Directory.Exists(directory))
		{
			Directory.CreateDirectory(directory);
		}
		return path;
	}

	/// <summary>
	/// Lowercases the type name and id and turns dashes into underscores: (ShooterData, "Red-Fox")
	/// gives Temp/shooterdata/red_fox. Nothing is created on disk.
	/// </summary>
	public static string GetTempPath(Type type, string id)
	{
		return BaseTempPath + '/' + type.Name.ToLower() + '/' + id.ToLower().Replace('-', '_');
	}

	public static string GetCachePath(Type type)
	{
		return BaseCachePath + '/' + type.Name.ToLower();
	}

	public static string GetCachePath(Type type, string id)
	{
		return GetCachePath(type) + '/' + id.ToLower().Replace('-', '_');
	}

	/// <summary>
	/// The version is zero-padded to four digits, so 7 maps to .../0007; values above 9999 get more
	/// digits.
	/// </summary>
	public static string GetCachePath(Type type, string id, uint version)
	{
		return GetCachePath(type, id) + '/' + version.ToString("D4");
	}
	
	/// <summary>
	/// Queues cb and prog and starts a load only when this caller is the only one queued; later
	/// callers just wait for FinishLoadAssetLists.
	/// </summary>
	public static void LoadAssetLists(Callback cb=null, Callback<float> prog=null)
	{
		mLoadAssetListsCallbacks.Add(new KeyValuePair<Callback, Callback<float>>(cb, prog));
		if (mLoadAssetListsCallbacks.Count == 1)
		{
			// data.zip is fetched again when no active version is set (-1), when the version
			// stored for this build mode differs, or when the Data folder is missing; otherwise
			// the extracted data is reused.
			if (ConfigData.ActiveVersion == -1 || PlayerPrefs.GetInt(SAVED_VERSION_KEY + "_" + NetworkManager.BuildMode, -1) != ConfigData.ActiveVersion || !Directory.Exists(BaseDataCachePath))
			{
				Debug.Log("Downloading new data.zip");
				new HTTPRequest(new Uri(BaseAssetURL + "/data.zip"), delegate(HTTPRequest request, HTTPResponse response)
				{
					// A failed request finishes at once, so queued callers get their callbacks
					// without any data class being loaded.
					if (response == null || !response.IsSuccess)
					{
						Debug.LogError("Failed to download:" + request.Uri);
						FinishLoadAssetLists();
					}
					else if (response.IsSuccess)
					{
						try
						{
							using (MemoryStream dataZipStream = new MemoryStream(response.Data, false))
							{
								using (ZipFile dataZipFolder = ZipFile.Read(dataZipStream))
								{
									try
									{
										// Every entry is checked against the target folder before
										// anything is written, and the version is saved only after
										// extraction succeeds, so a failed extract causes another
										// download next time.
										ExtractInside(dataZipFolder, BaseDataCachePath);
										PlayerPrefs.SetInt(SAVED_VERSION_KEY + "_" + NetworkManager.BuildMode, ConfigData.ActiveVersion);
									}
									catch (IOException ioExp)
									{
										if (ioExp.Message.Contains("Disk full"))
										{
											CGlobals.HandleDiskFull("data.zip");
										}
										else
										{
											Debug.LogError("Error extracting Prewarm.zip from \"Data.zip\" -> IOException: " + ioExp.Message);
										}
									}
								}
							}

							// Localization must load before LoadAllServerLists, which reads
							// localized strings for its status text.
							LoadLocalizationCSV();
							
							WarmCache(delegate
							{
								CoroutineSlave.Begin(LoadAllServerLists());
							});
						}
						catch (IOException ioExptn)
						{
							string errorDetails = ioExptn.GetType().ToString();
							PopupManager.SpawnError("diskFull", null, 2f, errorDetails);
							Debug.LogError("Error: " + ioExptn.Message);
							FinishLoadAssetLists();
						}
						catch (Exception exp2)
						{
							Debug.LogError("Error: " + exp2.Message);
							FinishLoadAssetLists();
						}
					}
				})
				{
					// Bypasses BestHTTP's own cache so the archive is fetched fresh, with a
					// 60-second connect timeout.
					DisableCache = true,
					ConnectTimeout = TimeSpan.FromSeconds(60.0)
				}.Send();
			}
			else
			{
				Debug.Log("Using old debug.zip");
				LoadLocalizationCSV();
				
				WarmCache(delegate
				{
					CoroutineSlave.Begin(LoadAllServerLists());
				});
			}
		}
	}
	
	/// <summary>
	/// Hands fileResult the local path of a file mirrored under the etc folder, downloading it only
	/// when missing; null means failure. Calls for a url already in flight join its list, and every
	/// callback in it gets the same result plus a final progress of 1. An empty url answers null at
	/// once without touching the list.
	/// </summary>
	public static void DownloadAndCache(string url, Callback<string> fileResult, Callback<float> progressResult=null)
	{
		try
		{
			if (string.IsNullOrEmpty(url))
			{
				if (fileResult != null)
				{
					fileResult(null);
				}
				if (progressResult != null)
				{
					progressResult(1f);
				}
			}
			else
			{
				if (mDownloadAndCacheCallbacks.ContainsKey(url))
				{
					mDownloadAndCacheCallbacks[url].Add(new KeyValuePair<Callback<string>, Callback<float>>(fileResult, progressResult));
					return;
				}
				
				mDownloadAndCacheCallbacks.Add(url, new List<KeyValuePair<Callback<string>, Callback<float>>>(5));
				mDownloadAndCacheCallbacks[url].Add(new KeyValuePair<Callback<string>, Callback<float>>(fileResult, progressResult));
				
				string targetUrl;
				// Relative urls, with or without a leading slash, are resolved against
				// BaseAssetURL; anything containing an http or https scheme is used as given.
				if (url.StartsWith("/") || (!url.Contains("http://") && !url.Contains("https://")))
				{
					if (!url.StartsWith("/"))
					{
						targetUrl = BaseAssetURL + '/' + url;
					}
					else
					{
						targetUrl = BaseAssetURL + url;
					}
				}
				else
				{
					targetUrl = url;
				}
				
				string name = targetUrl.Substring(targetUrl.LastIndexOf('/') + 1);
				string root = targetUrl.Remove(targetUrl.IndexOf('/', 8));
				string section = targetUrl.Remove(targetUrl.Length - name.Length).Remove(0, root.Length + 1);
				string directory = mBaseEtcPath + '/' + section;
				string filePath = mBaseEtcPath + '/' + section + '/' + name;
				
				// The resolved path must stay below the etc folder; a url whose .. segments climb
				// out fails every waiting caller with null.
				if (!IsInsideFolder(filePath, mBaseEtcPath))
				{
					Debug.LogError("AssetCacheManager.DownloadAndCache() -> Cache path for \"" + targetUrl + "\" is outside the cache directory");
					mDownloadAndCacheCallbacks[url].ForEach(delegate(KeyValuePair<Callback<string>, Callback<float>> callbacks)
					{
						if (callbacks.Key != null)
						{
							callbacks.Key(null);
						}
						if (callbacks.Value != null)
						{
							callbacks.Value(1f);
						}
					});
					mDownloadAndCacheCallbacks.Remove(url);
					return;
				}
				
				if (!Directory.Exists(directory))
				{
					Directory.CreateDirectory(directory);
				}
				
				// An existing cached file is reused as is, with no age or content check.
				if (File.Exists(filePath))
				{
					mDownloadAndCacheCallbacks[url].ForEach(delegate(KeyValuePair<Callback<string>, Callback<float>> callbacks)
					{
						if (callbacks.Key != null)
						{
							callbacks.Key(filePath);
						}
						if (callbacks.Value != null)
						{
							callbacks.Value(1f);
						}
					});
					mDownloadAndCacheCallbacks.Remove(url);
				}
				else
				{
					Debug.Log("Downloading file from url: " + targetUrl);
					
					new HTTPRequest(new Uri(targetUrl), delegate(HTTPRequest request, HTTPResponse response)
					{
						string resultPath = null;

						if (response == null)
						{
							Debug.LogError("AssetCacheManager.DownloadAndCache() -> Error thrown while downloading file from \"" + targetUrl + "\": response == null");
						}
						else if (!response.IsSuccess)
						{
							Debug.LogError("AssetCacheManager.DownloadAndCache() -> Error thrown while downloading file from \"" + targetUrl + "\": " + response.StatusCode + ": " + response.Message);
						}
						else
						{
							// Only a successful write yields a path; disk-full results go to the
							// shared handler and other write failures show a popup, both reporting
							// null to callers.
							SafeWrite.WriteResult result = SafeWrite.Write(filePath, response.Data, true, true);
							switch (result)
							{
								case SafeWrite.WriteResult.Success:
									resultPath = filePath;
									break;
								case SafeWrite.WriteResult.DiskFull:
								case SafeWrite.WriteResult.ExceptionWriteBytes:
									CGlobals.HandleDiskFull(result.ToString());
									break;
								default:
									string errorDetails = result.ToString();
									PopupManager.SpawnError("fileWriteError", null, 2f, errorDetails);
									break;
							}
						}

						// The list is looked up by url again here; it is still present because it
						// is removed only after this loop.
						mDownloadAndCacheCallbacks[url].ForEach(delegate(KeyValuePair<Callback<string>, Callback<float>> callbacks)
						{
							if (callbacks.Key != null)
							{
								callbacks.Key(resultPath);
							}
							if (callbacks.Value != null)
							{
								callbacks.Value(1f);
							}
						});
						mDownloadAndCacheCallbacks.Remove(url);
					})
					{
						DisableCache = true,
						OnProgress = delegate(HTTPRequest originalRequest, int downloaded, int downloadLength)
						{
							// Progress is the fraction of the reported length and reaches only
							// progress callbacks: 300 of 1200 bytes gives 0.25.
							float progress = downloaded / (float) downloadLength;
							mDownloadAndCacheCallbacks[url].ForEach(delegate(KeyValuePair<Callback<string>, Callback<float>> callbacks)
							{
								if (callbacks.Value != null)
								{
									callbacks.Value(progress);
								}
							});
						}
					}.Send();
				}
			}
		}
		catch (IOException ioExp)
		{
			// IO failures raised while preparing the cache folder show a disk-full popup and log
			// the message.
			string errorDetails = ioExp.GetType().ToString();
			PopupManager.SpawnError("diskFull", null, 2f, errorDetails);
			Debug.LogError("Error:" + ioExp.Message);
		}
	}
	
	/// <summary>
	/// Same coalescing and path mirroring as DownloadAndCache, but returns a Texture2D and
	/// re-encodes downloads as PNG before caching. A url ending in a slash takes its file name from
	/// the signed-in user's Uid, or "index" when there is no user.
	/// </summary>
	public static void DownloadAndCacheImage(string url, Callback<Texture2D> textureResult, Callback<float> progressResult=null)
	{
		try
		{
			if (string.IsNullOrEmpty(url))
			{
				if (textureResult != null)
				{
					textureResult(null);
				}
				if (progressResult != null)
				{
					progressResult(1f);
				}
			}
			else
			{
				if (mDownloadAndCacheImageCallbacks.ContainsKey(url))
				{
					mDownloadAndCacheImageCallbacks[url].Add(new KeyValuePair<Callback<Texture2D>, Callback<float>>(textureResult, progressResult));
					return;
				}
				
				mDownloadAndCacheImageCallbacks.Add(url, new List<KeyValuePair<Callback<Texture2D>, Callback<float>>>(5));
				mDownloadAndCacheImageCallbacks[url].Add(new KeyValuePair<Callback<Texture2D>, Callback<float>>(textureResult, progressResult));
				
				string targetUrl;
				if (url.StartsWith("/") || (!url.Contains("http://") && !url.Contains("https://")))
				{
					if (!url.StartsWith("/"))
					{
						targetUrl = BaseAssetURL + '/' + url;
					}
					else
					{
						targetUrl = BaseAssetURL + url;
					}
				}
				else
				{
					targetUrl = url;
				}

				string name = targetUrl.Substring(targetUrl.LastIndexOf('/') + 1);
				if (string.IsNullOrEmpty(name))
				{
					name = (User.Me != null) ? User.Me.Uid : "index";
				}
				
				string root = targetUrl.Remove(targetUrl.IndexOf('/', 8));
				// The section is cut at the last slash rather than by the name's length, so it
				// stays correct when name was replaced above.
				string section = targetUrl.Remove(targetUrl.LastIndexOf('/') + 1).Remove(0, root.Length + 1);
				string directory = mBaseEtcPath + '/' + section;
				string filePath = mBaseEtcPath + '/' + section + '/' + name;
				
				if (!IsInsideFolder(filePath, mBaseEtcPath))
				{
					Debug.LogError("AssetCacheManager.DownloadAndCacheImage() -> Cache path for \"" + targetUrl + "\" is outside the cache directory");
					mDownloadAndCacheImageCallbacks[url].ForEach(delegate(KeyValuePair<Callback<Texture2D>, Callback<float>> callbacks)
					{
						if (callbacks.Key != null)
						{
							callbacks.Key(null);
						}
						if (callbacks.Value != null)
						{
							callbacks.Value(1f);
						}
					});
					mDownloadAndCacheImageCallbacks.Remove(url);
					return;
				}
				
				if (!Directory.Exists(directory))
				{
					Directory.CreateDirectory(directory);
				}
				
				if (File.Exists(filePath))
				{
					Texture2D loadTex = new Texture2D(512, 512, TextureFormat.RGBA32, false);
					// If the cached bytes decode, every waiting caller gets this texture;
					// otherwise the file is deleted and execution falls through to a fresh
					// download.
					if (loadTex.LoadImage(File.ReadAllBytes(filePath)))
					{
						// Bilinear filtering, anisotropic level 8 and clamped wrapping are applied
						// to cached and downloaded textures alike, and Apply commits the changes.
						loadTex.filterMode = FilterMode.Bilinear;
						loadTex.anisoLevel = 8;
						loadTex.wrapMode = TextureWrapMode.Clamp;
						loadTex.Apply();

						mDownloadAndCacheImageCallbacks[url].ForEach(delegate(KeyValuePair<Callback<Texture2D>, Callback<float>> callbacks)
						{
							if (callbacks.Key != null)
							{
								callbacks.Key(loadTex);
							}
							if (callbacks.Value != null)
							{
								callbacks.Value(1f);
							}
						});
						mDownloadAndCacheImageCallbacks.Remove(url);
						return;
					}
					File.Delete(filePath);
				}
				
				Debug.Log("Downloading file from url: " + targetUrl);
				
				new HTTPRequest(new Uri(targetUrl), delegate(HTTPRequest request, HTTPResponse response)
				{
					Texture2D loadedTex = null;
					if (response == null)
					{
						Debug.LogError("AssetCacheManager.DownloadAndCacheImage() -> Error thrown while downloading file from \"" + targetUrl + "\": response == null");
					}
					else if (!response.IsSuccess)
					{
						Debug.LogError("AssetCacheManager.DownloadAndCacheImage() -> Error thrown while downloading file from \"" + targetUrl + "\": " + response.StatusCode + ": " + response.Message);
					}
					else if (response.DataAsTexture2D != null)
					{
						loadedTex = response.DataAsTexture2D;
						loadedTex.filterMode = FilterMode.Bilinear;
						loadedTex.anisoLevel = 8;
						loadedTex.wrapMode = TextureWrapMode.Clamp;
						loadedTex.Apply();
						
						// Write failures are reported, but the decoded texture is still returned
						// to callers.
						SafeWrite.WriteResult result = SafeWrite.Write(filePath, loadedTex.EncodeToPNG(), true, true);
						switch (result)
						{
							case SafeWrite.WriteResult.Success:
								break;
							case SafeWrite.WriteResult.DiskFull:
							case SafeWrite.WriteResult.ExceptionWriteBytes:
								CGlobals.HandleDiskFull(result.ToString());
								break;
							default:
								string errorDetails = result.ToString();
								PopupManager.SpawnError("fileWriteError", null, 2f, errorDetails);
								break;
						}
					}
					else
					{
						Debug.LogError("AssetCacheManager.DownloadAndCacheImage() -> No Texture2D returned from \"" + targetUrl + "\"");
					}

					// Callers get null on any request failure and when no texture could be
					// decoded.
					mDownloadAndCacheImageCallbacks[url].ForEach(delegate(KeyValuePair<Callback<Texture2D>, Callback<float>> callbacks)
					{
						if (callbacks.Key != null)
						{
							callbacks.Key(loadedTex);
						}
						if (callbacks.Value != null)
						{
							callbacks.Value(1f);
						}
					});
					mDownloadAndCacheImageCallbacks.Remove(url);
				})
				{
					DisableCache = true,
					OnProgress = delegate(HTTPRequest originalRequest, int downloaded, int downloadLength)
					{
						float progress = downloaded / (float) downloadLength;
						mDownloadAndCacheImageCallbacks[url].ForEach(delegate(KeyValuePair<Callback<Texture2D>, Callback<float>> callbacks)
						{
							if (callbacks.Value != null)
							{
								callbacks.Value(progress);
							}
						});
					}
				}.Send();
			}
		}
		catch (IOException ioExp)
		{
			string errorDetails = ioExp.GetType().ToString();
			PopupManager.SpawnError("diskFull", null, 2f, errorDetails);
			Debug.LogError("Error:" + ioExp.Message);
		}
	}

	/// <summary>
	/// Reads Localization.csv from the Data folder when present; a missing file, failed parse or
	/// read error is only logged.
	/// </summary>
	private static void LoadLocalizationCSV()
	{
		if (File.Exists(BaseDataCachePath + "/Localization.csv"))
		{
			try
			{
				if (Localization.LoadCSV(File.ReadAllBytes(BaseDataCachePath + "/Localization.csv")))
				{
					Debug.Log("Successfully loaded Localization.csv from data directory.");
				}
				else
				{
					Debug.LogError("Failed to load Localization.csv from data directory.");
				}
			}
			catch (IOException ioExp)
			{
				Debug.LogError("Error: " + ioExp.Message);
			}
		}
		else
		{
			Debug.LogWarning("No Localization.csv found in data directory.");
		}
	}
	
	/// <summary>
	/// Loads every data class and tracks shooter asset downloads, reporting progress through the
	/// event and the queued progress callbacks, then finishes the queued LoadAssetLists callers.
	/// With no host yet it first runs WaitForAssetHost and, if BaseAssetURL is still empty, shows
	/// an error popup and finishes after one second.
	/// </summary>
	private static IEnumerator LoadAllServerLists()
	{
		DownloadProgress = 0f;
		DownloadStatus = Localization.Get("checkingAssets");
		if (downloadProgressUpdateEvent != null)
		{
			downloadProgressUpdateEvent(DownloadProgress, DownloadStatus);
		}
		
		if (string.IsNullOrEmpty(BaseAssetURL))
		{
			bool hostReady = false;
			CoroutineSlave.Begin(WaitForAssetHost(), delegate
			{
				hostReady = true;
			});
			while (!hostReady)
			{
				yield return new WaitForSeconds(0.1f);
			}
			if (string.IsNullOrEmpty(BaseAssetURL))
			{
				Debug.LogError("Could not get BaseAssetURL from server!");
				PopupManager.SpawnError(Localization.Get("assetRetrievedError"), null, 2f, "BaseAssetURL == NULL");
				DownloadProgress = 1f;
				DownloadStatus = Localization.Get("fatalError");
				yield return new WaitForSeconds(1f);
				FinishLoadAssetLists();
				yield break;
			}
		}
		
		// Only the shooter step feeds the bar, so totalExpected is 1 and shooterDownloadProgress,
		// reported by EnsureShooters on a 0 to 1 scale, is the whole bar.
		float totalExpected = 1f;
		float shooterDownloadProgress = 0f;

		// Failures are read back after the polling loop through GetState for six of these classes.
		ShooterData.Load();
		TierData.Load();
		GachaData.Load();
		TauntData.Load();
		StoreData.Load();
		MultifieldData.Load();
		SkillShotData.Load();
		CollectionData.Load();
		RepairData.Load();
		QuestData.Load();
		TipData.Load();

		Queue<IEnumerator> coroutines = new Queue<IEnumerator>();
		// EnsureShooters runs through QueuedCoroutines, whose lock lets further queued coroutines
		// start only after the shooter step releases it.
		coroutines.Enqueue(EnsureShooters(delegate(float prog) { shooterDownloadProgress = prog; }));
		CoroutineSlave.Begin(QueuedCoroutines(coroutines));
		
		DateTime startTime = DateTime.UtcNow;
		float loadProgress = 0;
		// Polls every 0.25 seconds and stops once the shooter step reports 1 or 180 seconds pass;
		// the check follows the wait, so a reading of 1 is published once before breaking.
		do
		{
			loadProgress = shooterDownloadProgress;
			DownloadProgress = loadProgress / totalExpected;
			
			// A null status means EnsureShooters has nothing specific to show, so a generic
			// downloading message is used.
			if (DownloadStatus == null)
			{
				DownloadStatus = Localization.Get("downloadAssets");
			}

			if (downloadProgressUpdateEvent != null)
			{
				downloadProgressUpdateEvent(DownloadProgress, DownloadStatus);
			}
			mLoadAssetListsCallbacks.ForEach(delegate(KeyValuePair<Callback, Callback<float>> callbacks)
			{
				if (callbacks.Value != null)
				{
					callbacks.Value(DownloadProgress);
				}
			});
			
			yield return new WaitForSeconds(0.25f);
			
			if (loadProgress >= totalExpected)
			{
				break;
			}
		} while ((DateTime.UtcNow - startTime).TotalSeconds < 180.0);
		
		// On timeout the load is not cancelled; the dialog's Retry opens a loading popup whose
		// callback calls LoadAssetLists again and closes the popup when that finishes.
		if ((DateTime.UtcNow - startTime).TotalSeconds > 180.0)
		{
			Debug.LogError("LoadAllServerLists timed out!");
			DownloadStatus = Localization.Get("downloadTimeout");
			// [TIME] in the localized body becomes the elapsed seconds rounded to one decimal.
			PopupManager.SpawnDialog(Localization.Get("downloadTimeout"), Localization.Get("downloadTimeoutBody").Replace("[TIME]", ((DateTime.UtcNow - startTime).TotalSeconds).Round(1.0).ToString()), new KeyValuePair<string, Callback>("Retry", delegate
			{
				LevelTransitionManager.WaitForAssets = true;
				LevelTransitionManager levelTransitionManager = Singleton<LevelTransitionManager>.Instance;
				string text = string.Empty;
				Callback closeLoadCb = delegate
				{
					LoadAssetLists(delegate
					{
						Singleton<LevelTransitionManager>.Instance.CloseLoad();
						LevelTransitionManager.WaitForAssets = false;
					});
				};
				levelTransitionManager.ShowLoadingPopup(text, 0.5f, closeLoadCb);
			}), null, true);
		}
		else
		{
			DownloadStatus = null;
		}
		
		if (downloadProgressUpdateEvent != null)
		{
			downloadProgressUpdateEvent(DownloadProgress, DownloadStatus);
		}
		yield return new WaitForSeconds(0.5f);
		// After a half-second pause the bar is forced to full and the status cleared, whatever the
		// outcome.
		DownloadProgress = 1f;
		DownloadStatus = null;
		
		// Failures among six data classes are collected into one log message; any failure shows an
		// error popup and delays completion by 7.5 seconds, the same time passed to the popup.
		string downloadFailedMessage = string.Empty;
		if (GetState(typeof(ShooterData)) == State.Failed)
		{
			downloadFailedMessage += "\nShooterData {FATAL}";
		}
		if (GetState(typeof(MultifieldData)) == State.Failed)
		{
			downloadFailedMessage += "\nMultifieldData";
		}
		if (GetState(typeof(TierData)) == State.Failed)
		{
			downloadFailedMessage += "\nTierData";
		}
		if (GetState(typeof(TauntData)) == State.Failed)
		{
			downloadFailedMessage += "\nTauntData";
		}
		if (GetState(typeof(GachaData)) == State.Failed)
		{
			downloadFailedMessage += "\nGachaData";
		}
		if (GetState(typeof(StoreData)) == State.Failed)
		{
			downloadFailedMessage += "\nStoreData";
		}
		if (!string.IsNullOrEmpty(downloadFailedMessage))
		{
			Debug.LogError("The following Data class(es) failed to download:" + downloadFailedMessage);
			PopupManager.SpawnError("assetFailError", null, 7.5f, "downloadFailedMessage != NULL");
			yield return new WaitForSeconds(7.5f);
		}

		FinishLoadAssetLists();
	}
	
	/// <summary>
	/// Set by EnsureShooters when it starts and cleared when its download chain ends;
	/// QueuedCoroutines waits on it before starting the next coroutine.
	/// </summary>
	private static bool m_QueueLocked = false;
	/// <summary>
	/// Starts queued coroutines one at a time, yielding each frame while the lock is held.
	/// </summary>
	private static IEnumerator QueuedCoroutines(Queue<IEnumerator> coroutines)
	{
		while (coroutines.Count > 0)
		{
			while (m_QueueLocked)
			{
				yield return null;
			}

			CoroutineSlave.Begin(coroutines.Dequeue());
		}
	}
	
	/// <summary>
	/// Waits until every shooter reports its icon loaded, mapping that phase to the first 20% of
	/// progress, then downloads full assets for the shooters that matter now, one after another,
	/// through a chain of callbacks. The second phase reports progress as a fraction of its list,
	/// starting again from 0. The queue lock is held from the start until the chain ends.
	/// </summary>
	private static IEnumerator EnsureShooters(Callback<float> prog = null)
	{
		Debug.Log("Ensure Shooters");
		m_QueueLocked = true;
		int max = ShooterData.Shooters.Count;
		int count = 0;
		bool firstRun = true;
		// With no shooters max is 0 and the loop is skipped; the first pass never sets the status,
		// so a wait of one frame shows no message.
		while (count < max)
		{
			count = 0;
			foreach (ShooterData data in ShooterData.Shooters)
			{
				if (data.IconLoaded)
				{
					count++;
				}
			}
			
			float iconProgress = (float)count / (float)max;
			if (count != max && !firstRun)
			{
				// With 3 of 4 icons loaded, [PROGRESS] becomes 75% in the current culture's
				// percent format and the bar gets 0.75 × 0.2 = 0.15.
				DownloadStatus = Localization.Get("downloadShooters").Replace("[NEWLINE]", "\n").Replace("[PROGRESS]", iconProgress.ToString("P0"));
			}
			
			if (prog != null)
			{
				prog(iconProgress * 0.2f);
			}
			firstRun = false;
			yield return null;
		}
		
		// Shooters whose priority is at most the user's level plus one are downloaded now; with no
		// user the cutoff is 2.
		uint lazyLoadCutoff = (uint)(((User.Me == null) ? 1 : (int)User.Me.Level) + 1);
		List<KeyValuePair<uint, string>> priorityList =  new List<KeyValuePair<uint, string>>(ShooterData.Shooters.Count);
		foreach (ShooterData shooter in ShooterData.Shooters)
		{
			// Priority 0 goes to the login shooter and to the user's equipped and owned shooters;
			// flags are skipped unless one of those applies; all others use their level
			// requirement. At user level 5 the cutoff is 6, so a shooter requiring level 6 is
			// queued and one requiring 7 is not.
			if (shooter.FullyInitialized)
			{
				continue;
			}

			uint priority;
			if (shooter.ItemId == ConfigData.LoginShooter)
			{
				priority = 0;
			}
			else if (User.Me != null)
			{
				if (User.Me.EquippedShooter != null && User.Me.EquippedShooter.ShooterID == shooter.ItemId)
				{
					priority = 0;
				}
				else if (User.Me.OwnsShooter(shooter.ItemId))
				{
					priority = 0;
				}
				else if (shooter.IsFlag)
				{
					continue;
				}
				else
				{
					priority = shooter.LevelReq;
				}
			}
			else if (shooter.IsFlag)
			{
				continue;
			}
			else
			{
				priority = shooter.LevelReq;
			}
			if (priority <= lazyLoadCutoff)
			{
				priorityList.Add(new KeyValuePair<uint, string>(priority, shooter.ItemId));
			}
		}
		
		// Ascending priority puts priority-0 shooters first.
		priorityList.Sort(delegate(KeyValuePair<uint, string> left, KeyValuePair<uint, string> right){ return (int)(left.Key - right.Key); });
		
		ShooterData currentShooter = null;
		int downloadProgressIndex = -1;
		Callback<bool> shooterDownloadFinished = null;
		Callback<float> shooterDownloadProgress = null;
		// Each step advances the index and starts ConfirmAssets for the next listed shooter, whose
		// finished callback advances again; an id with no matching shooter counts as finished.
		// Past the end it clears the status, reports 1 and releases the queue lock.
		Callback downloadNext = delegate 
		{
			downloadProgressIndex++;
			if (downloadProgressIndex < priorityList.Count)
			{
				currentShooter = ShooterData.GetShooterFromID(priorityList[downloadProgressIndex].Value);
				if (currentShooter != null)
				{
					DownloadStatus = Localization.Get("downloading").Replace("[SHOOTER]", currentShooter.Name).Replace("[NEWLINE]", "\n").Replace("[PROGRESS]", 0.ToString("P0"));
					currentShooter.ConfirmAssets(shooterDownloadFinished, shooterDownloadProgress);
					return;
				}
				shooterDownloadFinished(false);
				return;
			}

			DownloadStatus = null;
			if (prog != null)
			{
				prog(1.0f);
			}
			m_QueueLocked = false;
		};
		// The first progress report while the fade popup is not showing a long load shows one with
		// a tip. Overall progress is (index + clamped shooter progress) / count: halfway through
		// the second of four shooters gives (1 + 0.5) / 4 = 0.375.
		shooterDownloadProgress = delegate(float progress)
		{
			if (Singleton<LevelTransitionManager>.IsAwake && Singleton<LevelTransitionManager>.Instance.fadePopup != null && !Singleton<LevelTransitionManager>.Instance.fadePopup.IsShowingLongLoad)
			{
				Singleton<LevelTransitionManager>.Instance.fadePopup.ShowLongLoad(TipData.GetTip());
			}
			progress = Mathf.Clamp01(progress);
			DownloadStatus = Localization.Get("downloading").Replace("[SHOOTER]", currentShooter.Name).Replace("[NEWLINE]", "\n").Replace("[PROGRESS]", progress.ToString("P0"));
			if (prog != null)
			{
				prog((((float) downloadProgressIndex + progress) / ((float) priorityList.Count)));
			}
		};
		// The chain advances whatever success reports, and progress becomes (index + 1) / count.
		shooterDownloadFinished = delegate(bool success)
		{
			if (prog != null)
			{
				prog(((float) (downloadProgressIndex + 1) / (float) priorityList.Count));
			}

			downloadNext();
		};
		// Starts the chain; the coroutine ends here while downloads continue through callbacks,
		// and with an empty list this call finishes and unlocks at once.
		downloadNext();
	}


	/// <summary>
	/// Calls each queued completion callback, then a final progress of 1, and empties the queue so
	/// the next LoadAssetLists call starts a new load.
	/// </summary>
	private static void FinishLoadAssetLists()
	{
		mLoadAssetListsCallbacks.ForEach(delegate(KeyValuePair<Callback, Callback<float>> callbacks)
		{
			if (callbacks.Key != null)
			{
				callbacks.Key();
			}
			if (callbacks.Value != null)
			{
				callbacks.Value(1f);
			}
		});
		mLoadAssetListsCallbacks.Clear();
	}

	/// <summary>
	/// Normalizes both paths and requires the path to start with the folder plus a trailing
	/// separator, so .. segments are resolved first and a sibling such as etc2 is not taken as
	/// inside etc; the folder itself does not count as inside.
	/// </summary>
	private static bool IsInsideFolder(string path, string folder)
	{
		string fullFolder = Path.GetFullPath(folder).TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
		string fullPath = Path.GetFullPath(path);
		return fullPath.StartsWith(fullFolder, StringComparison.Ordinal);
	}

	/// <summary>
	/// Checks every entry before extracting any, so one entry that would land outside the folder
	/// throws an IOException and nothing is written; existing files are overwritten.
	/// </summary>
	private static void ExtractInside(ZipFile zip, string folder)
	{
		foreach (ZipEntry entry in zip)
		{
			if (!IsInsideFolder(Path.Combine(folder, entry.FileName), folder))
			{
				throw new IOException("Zip entry \"" + entry.FileName + "\" would extract outside \"" + folder + "\"");
			}
		}
		zip.ExtractAll(folder, ExtractExistingFileAction.OverwriteSilently);
	}

	/// <summary>
	/// Triggers a host refresh without the asset check, then polls every 0.1 seconds until the
	/// state leaves Loading. RefreshAssetHost sets Loaded or Failed before returning, so the loop
	/// normally ends without waiting.
	/// </summary>
	private static IEnumerator WaitForAssetHost()
	{
		Debug.Log("WaitForAssetHost() ---------->");
		RefreshAssetHost(null, false);
		while (GetState(typeof(AssetCacheManager)) == State.Loading)
		{
			yield return new WaitForSeconds(0.1f);
		}
		if (GetState(typeof(AssetCacheManager)) == State.Failed)
		{
			Debug.LogError("Failed to update AssetHost!");
		}
	}
}
