/*
 * Drives scene changes with an optional screen fade and a loading-ball popup, and keeps a stack of
 * visited scenes for back navigation. LoadScene and its wrappers start RunLoadScene, which guards
 * against reloading the scene on top of the history, records the scene, then chains fade-in,
 * ChangeScene and EndFade through callbacks. ChangeScene feeds asset-download and level-load
 * progress into the shared loadPop. HideLoad removes that popup only after its exit animations
 * report back. EndFade waits for loadPop to become null before fading out, so with transitions
 * enabled the fade clears only after the loading ball is gone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using StandaloneEditor;

[Prefab("Prefabs/GUI/Transition/LevelTransitionManager")]
public class LevelTransitionManager : Singleton<LevelTransitionManager>
{
	private const float LoadingPopupDelay = 0.5f;

	/// <summary>
	/// When false, ShowLoad creates no loading ball and EndFade fades out at once instead of
	/// waiting.
	/// </summary>
	public static bool EnableTransitions = true;

	/// <summary>
	/// The top entry is the current scene. AddToHistory skips the login and init scenes, clears the
	/// stack on Lobby and skips a push equal to the top; PopScene pops from it to find where to go
	/// back.
	/// </summary>
	public readonly Stack<string> SceneHistory = new Stack<string>();

	/// <summary>
	/// The single loading ball; null means none is open. ShowLoad sets it and RemoveLoad nulls it.
	/// </summary>
	private LoadingBall loadPop;

	public static event Callback OnTransition;
	
	public static event Callback OnFadeEnd;
	
	public static event Callback OnDoubleLoad;
	
	public static bool WaitForAssets { get; set; }
	
	public bool IsLoadPopupOpen { get { return loadPop != null; } }
	
	/// <summary>
	/// True while the fade tween plays forward or while its alpha has not yet returned to zero.
	/// </summary>
	public bool IsFading { get { return fadePopup != null && fadePopup.alphaTween != null && (fadePopup.alphaTween.direction == AnimationOrTween.Direction.Forward || fadePopup.alphaTween.value > 0); } }
	
	public FadeTransition fadePopup;
	
	/// <summary>
	/// Destroys every FadeTransition already in the scene so that only one exists, then creates a
	/// fresh one under this manager. Callers usually store the result in fadePopup.
	/// </summary>
	public FadeTransition StartFadeTransition(Callback onFinish = null)
	{
		foreach (var trans in FindObjectsOfType<FadeTransition>())
			Destroy(trans.gameObject);

		var item = CreateTransition<FadeTransition>("Prefabs/GUI/Transition/FadeTransition");
		item.Initialize();
		return item;
	}
	
	/* Fade and Load into new Scene*/
	public void LoadSceneAfterFade(string scene, bool addToHistory = true, bool replayOverride = false, bool closeFade = true, Callback beforeLoad = null, Callback finished = null)
	{
		fadePopup = StartFadeTransition();
		// Once the screen is fully covered (alpha 1), LoadScene runs with fadePopup already set,
		// so RunLoadScene takes the existing-fade branch; whether it starts another fade there
		// depends on fadePopup.loadIn.
		fadePopup.FadeIn(() =>
		{
			if (beforeLoad != null)
				beforeLoad();
			var closef = closeFade;
			LoadScene(scene, addToHistory, replayOverride, finished, true, true, true, closef);
		}, 1f);

	}

	/// <summary>
	/// Instantiates the prefab from Resources as a child of the singleton's object and returns its
	/// component of type T; returns null if the prefab cannot be loaded.
	/// </summary>
	private static T CreateTransition<T>(string prefabPath) where T : Component
	{
		var prefab = Resources.Load(prefabPath) as GameObject;

		if (prefab == null)
			return null;

		var go = NGUITools.AddChild(Instance.gameObject, prefab);
		go.SetActive(true);

		if (go == null)
		{
			Debug.LogError("CreateTransition() -> Failed to create Transition GameObject! :: " + prefab);
			return null;
		}

		NGUITools.UpdateWidgetCollider(go);

		var script = go.GetComponent<T>();
		if (script == null)
			Debug.LogError("CreateTransition() -> Failed to get Transition script!");
		return script;
	}
	
	public void LoadScene(string scene, bool addToHistory = true, bool replayOverride = false, Callback callback = null, bool closeLoad = true, bool showFade = true, bool showLoad = true, bool closeFade = true)
	{
		// Wraps the caller's callback so that, after the scene loads, ShooterData materials are
		// cleared except those tied to the object of any OpenShooterController found, and then the
		// callback runs.
		Callback newCallback = () =>
		{
			OpenShooterController _controller = FindObjectOfType<OpenShooterController>();
			string clearExceptionForObj = null;

			if (_controller != null)
				clearExceptionForObj = _controller._gameobject.name;
			
			ShooterData.ClearMaterials(clearExceptionForObj);
			
			if (callback != null)
				callback();
		};
		
		//Lobby close sequence will close ball during login
		if(scene == "Lobby")
			closeLoad = false;
		
		// The work continues in a coroutine on this object, so this method returns before the load
		// starts.
		StartCoroutine(RunLoadScene(scene, addToHistory, replayOverride, newCallback, closeLoad, showFade, showLoad, closeFade));
	}
	
	private IEnumerator RunLoadScene(string scene, bool addToHistory = true, bool replayOverride = false, Callback val = null, bool closeLoad = true,
		bool showFade = true, bool showLoading = true, bool closeFade = true)
	{
		if (!replayOverride)
		{
			// replayOverride skips this check and the history push below. Example: the history top
			// is Shop and Shop is requested again, so OnDoubleLoad fires and the load is
			// redirected to the root scene; a repeated request for the root scene itself is
			// dropped.
			if (SceneHistory.Count > 0 && scene == SceneHistory.Peek()) //Trying to scene swap to the same scene
			{
				if (OnDoubleLoad != null)
					OnDoubleLoad();

				// Loading the root scene should generally work because it makes sure the app
				// resets, but this should still be avoided if possible.
				var rootScene = EditorTools.IsInEditor() ? "EditorSplash" : "Lobby";
				if (scene == rootScene) {
					Debug.LogWarning("Double loading of the root scene is not allowed");
					yield break;
				} else {
					Debug.LogWarning("Double loading of the same scene is not allowed. Attempted scene: " + scene +
						". Heading to Lobby as a failsafe");
					scene = EditorTools.IsInEditor() ? "EditorSplash" : "Lobby";
					addToHistory = true;
					replayOverride = false;
				}
			}
		}

		// Queued popups are cleared, but only if the PopupManager singleton already exists.
		if (Singleton<PopupManager>.IsAwake)
			Singleton<PopupManager>.Instance.ClearQueue(true);

		CrittercismManager.LeaveBreadcrumb("LoadScene: " + scene);
		if (addToHistory && !replayOverride)
			AddToHistory(scene);

		// There are four branches. An existing fade whose loadIn is false, with showFade, gets a
		// new fade and loads once the screen is covered; an existing fade otherwise loads at once;
		// with no fade, showFade creates one first, else the load starts at once. In each, after
		// ChangeScene the callback runs directly when closeFade is false, or after EndFade when it
		// is true.
		if (fadePopup != null)
		{
			if (!fadePopup.loadIn && showFade)
			{
				fadePopup = StartFadeTransition();
				if (showLoading)
					ShowLoad();
				
				fadePopup.FadeIn(() => CoroutineSlave.Begin(ChangeScene(scene, () =>
				{
					if (!closeFade)
					{
						if (val != null)
							val();
	
						return;
					}
					CoroutineSlave.Begin(EndFade(() => { if (val != null) val(); }), null);
				}, closeLoad), null), 1f);
			}
			else
			{
				if (showLoading)
					ShowLoad();
				
				CoroutineSlave.Begin(ChangeScene(scene, () =>
				{
					if (!closeFade)
					{
						if (val != null)
							val();

						return;
					}
					CoroutineSlave.Begin(EndFade(() => { if (val != null) val(); }), null);
				}, closeLoad), null);
			}
		}
		else
		{
			if(showFade)
			{
				fadePopup = StartFadeTransition();
				if (showLoading)
					ShowLoad();
                
                fadePopup.FadeIn(() => CoroutineSlave.Begin(ChangeScene(scene, () =>
                {
					if (!closeFade)
					{
						if (val != null)
							val();

						return;
					}
                    CoroutineSlave.Begin(EndFade(() => { if (val != null) val(); }), null);
                }, closeLoad), null), 1f);
			}
			else
			{
				if (showLoading)
					ShowLoad();
                
				CoroutineSlave.Begin(ChangeScene(scene, () =>
                {
                    if (!closeFade)
                    {
                        if (val != null)
                            val();

                        return;
                    }
                    CoroutineSlave.Begin(EndFade(() => { if (val != null) val(); }), null);
                }, closeLoad), null);
			}
		}
		yield return null;
	}

	/// <summary>
	/// Runs beforeLoad synchronously, then loads with showFade false; a fade left over from earlier
	/// is still handled by RunLoadScene's existing-fade branch.
	/// </summary>
	public void LoadSceneNoFade(string scene, bool addToHistory = true, bool replayOverride = false, Callback beforeLoad = null, Callback finished = null, bool closeLoad = true,
		bool showLoad = true, bool closeFade = true)
	{
		if (beforeLoad != null)
			beforeLoad();
		
		LoadScene(scene, addToHistory, replayOverride, finished, closeLoad, false, showLoad, closeFade);
	}

	private void OnLevelWasLoaded(int level)
	{
		Debug.Log("Level Loaded: " + level);
	}

	public void PopScene()
	{
		PopScene(true, true, true, true);
	}

	public void PopScene(bool showload, bool showfade = true, bool closeload = true, bool closefade = true)
	{
		PopScene(null, showload, showfade, closeload, closefade);
	}

	public void ClearHistory()
	{
		SceneHistory.Clear();
	}
	
	/// <summary>
	/// With two or more entries, the current scene is popped, and then either entries are popped
	/// down to and including the named scene, or one more is popped for the previous scene.
	/// LoadScene then pushes the target back. Example: history Lobby, Shop, Item with no name pops
	/// Item and Shop and loads Shop, leaving Lobby, Shop. Naming Lobby pops all three entries, and
	/// AddToHistory clears the stack and pushes Lobby.
	/// </summary>
	public void PopScene(string scene, bool showload = true, bool showfade = true, bool closeload = true, bool closefade = true, Callback callback = null)
	{
		if (SceneHistory.Count > 1)
		{
			var popped = SceneHistory.Pop();

			if (!string.IsNullOrEmpty(scene))
			{
				while (SceneHistory.Count > 0)
				{
					popped = SceneHistory.Pop();
					if (scene == popped)
						break;
				}

				// If the name never appeared, the whole history has been emptied and the named
				// scene is still loaded.
				popped = scene;
			}
			else
			{
				popped = SceneHistory.Pop();
			}
			Debug.Log("PopSceneTo: " + popped);

			var load = showload;
			var fade = showfade;
			LoadScene(popped, true, false, callback, closeload, fade, load, closefade);
		}
		else
		{
			// With zero or one entry, the history is emptied and the named scene, or else the root
			// scene, is loaded with default fade and loading settings.
			if (SceneHistory.Count > 0)
				SceneHistory.Pop();
			
			// Try to set the last scene to whatever was provided.
			if (!string.IsNullOrEmpty(scene))
			{
				LoadScene(scene, true, false, callback);
				return;
			}

			// Use a quasi-failsafe
			Debug.LogWarning("No scenes left in history! Fix this ASAP! Returning to Lobby as a failsafe...");
			if (EditorTools.IsInEditor())
				LoadScene("EditorSplash", true, false, callback);
			else
				LoadScene("Lobby", true, false, callback);
		}
	}
	
	/// <summary>
	/// This is a coroutine that the caller must start. It shows the ball, waits delay seconds (0.5
	/// by default), then runs val; the ball is not closed here.
	/// </summary>
	public IEnumerator ShowLoadingPopup(string message = "", float delay = LoadingPopupDelay, Callback val = null, bool closeOnLoad = false)
	{
		ShowLoad(message, closeOnLoad);
		yield return new WaitForSeconds(delay);
		if (val != null)
			val();
	}
	
	/// <summary>
	/// HideLoad only starts the ball's exit animation, and removal follows when its animations
	/// finish. When closeFade is true, EndFade also runs, and it waits for that removal.
	/// </summary>
	public void CloseLoad(bool closeFade = false)
	{
		HideLoad();
		if(closeFade)
			CoroutineSlave.Begin(EndFade(null), null);
	}

	/// <summary>
	/// Waits 0.15 s before starting the ball's exit animation.
	/// </summary>
	public IEnumerator CloseLoadingWithDelay()
	{
		yield return new WaitForSeconds(0.15f);
		HideLoad();
	}

	//Initial screen fade in 
	public void ShowFade(Callback onFinished = null, float alphaTo = 1f)
	{
		fadePopup = StartFadeTransition();
		fadePopup.FadeIn(() => { if (onFinished != null) onFinished(); }, alphaTo);
	}
	
	/// <summary>
	/// Without a fadePopup, it only raises OnFadeEnd and runs val. Otherwise, with transitions
	/// enabled, it polls each frame until loadPop is null, waits 0.15 s more, then fades out.
	/// </summary>
	public IEnumerator EndFade(Callback val = null)
	{
		if ( fadePopup != null )
		{
			if(EnableTransitions)
			{
				while(loadPop != null)
				{
					yield return null;
				}

				yield return new WaitForSeconds(0.15f);

				// Sometimes it seems like the load screen dissappears before the fade is totally out of view.
				fadePopup.FadeOut();
				yield return fadePopup.loadIn;
			}
			else
				fadePopup.FadeOut();
		}
			
		if (OnFadeEnd != null)
			OnFadeEnd();

		if(val != null)
			val();
	}

	public void updateLoadLabel(string message)
	{
		if (loadPop != null)
			loadPop.UpdateLabel(message);
	}

	/// <summary>
	/// Creates the ball only if none exists and transitions are enabled; a non-empty message is
	/// localized before it is shown.
	/// </summary>
	private void ShowLoad(string message = "", bool closeOnLoad = false)
	{
		if(loadPop == null)
		{
			if(!EnableTransitions)
				return;
			
			var prefab = Resources.Load<GameObject>("Prefabs/GUI/Transition/Load");

			var go = NGUITools.AddChild(_gameobject, prefab);
			go.transform.localPosition = Vector3.zero;


			loadPop = go.GetComponent<LoadingBall>();
			
			loadPop.SetCloseOnLoad(closeOnLoad);
			
			if (!string.IsNullOrEmpty(message))
				loadPop.UpdateLabel(Localization.Get(message));
			
			go.SetActive(true);
		}
		else
		{
			Debug.Log("Loading popup is already open!");
		}
	}

	/// <summary>
	/// Sets LoadComplete on the ball's animators and registers RemoveLoad, which LoadingBall calls
	/// once all three of its animation items report ended.
	/// </summary>
	private void HideLoad()
	{
		if (loadPop != null)
		{
			loadPop.AdvanceState();
			loadPop.SetOnFinished(RemoveLoad);
		}
	}

	/// <summary>
	/// Destroying the ball and nulling loadPop is what lets a waiting EndFade proceed.
	/// </summary>
	private void RemoveLoad()
	{
		Destroy(loadPop._gameobject);
		loadPop = null;
	}

	private void AddToHistory(string scene)
	{
		// These scenes are never recorded in the history.
		if (scene == "Intro" || scene == "Loading" || scene == "Registration" || scene == "Splash")
		{
			Debug.LogWarning("Attempting to add login, registration, or init scenes to scene history!");
			return;
		}
		
		// Lobby resets the stack, so it sits at the bottom.
		if (scene == "Lobby")
			ClearHistory();
		
		if (SceneHistory.Count > 0 && SceneHistory.Peek() == scene)
		{
			Debug.LogWarning("Scene: " + scene + " is already in the scene history. Not adding scene");
			return;
		}

		SceneHistory.Push(scene);
	}
	
	/// <summary>
	/// Raises OnTransition. When WaitForAssets is set, it waits each frame until AssetCacheManager
	/// reports download progress of 1, shown as the first half of the bar. The level then loads
	/// asynchronously and fills the second half as (load + 1) / 2; for example, load progress 0.4
	/// shows 0.7. With closeLoad, the bar is set to 1 and CloseLoad starts the ball's exit. val
	/// must be non-null.
	/// </summary>
	private IEnumerator ChangeScene(string scene, Callback val, bool closeLoad = true)
	{
		if (OnTransition != null)
		{
			Debug.Log("Called OnTransition: " + OnTransition.Method.Name);
			OnTransition();
		}

		var downloadProgress = 0f;
		if (WaitForAssets)
		{
			do
			{
				downloadProgress = AssetCacheManager.DownloadProgress;

				if (!string.IsNullOrEmpty(AssetCacheManager.DownloadStatus) && loadPop != null)
					loadPop.UpdateLabel(AssetCacheManager.DownloadStatus);

				if (loadPop != null)
					loadPop.UpdateProgress(downloadProgress / 2f);

				yield return null;

			} while (!Mathf.Approximately(downloadProgress, 1f));
		}

		downloadProgress = 1f;

		var loadLevelAsync = Application.LoadLevelAsync(scene);
		var transitionProgress = 0f;

		do
		{
			transitionProgress = loadLevelAsync.progress;

			// UpdateLabel ignores null, so this leaves the current label in place.
			if (loadPop != null)
				loadPop.UpdateLabel(null);

			if (loadPop != null)
				loadPop.UpdateProgress((transitionProgress + downloadProgress) / 2f);

			yield return null;

		} while (!Mathf.Approximately(transitionProgress, 1f));

		if (closeLoad)
		{
			if (loadPop != null)
				loadPop.UpdateProgress(1f);

			CloseLoad();
		}

		val();
	}
	
	public void SetLoadLabel(string status = null)
	{
		if (loadPop != null)
			loadPop.UpdateLabel(Localization.Get(status));
	}
	
	/// <summary>
	/// Handles AssetCacheManager's download progress event, which Awake subscribes. An empty status
	/// falls back to the loading key, and nothing happens while no ball is open.
	/// </summary>
	public void ManuallyUpdateLoadProgress(float val, string status = null)
	{
		if (string.IsNullOrEmpty(status))
			status = Localization.Get("loading");

		if (loadPop != null)
		{
			loadPop.UpdateProgress(val);
			loadPop.UpdateLabel(Localization.Get(status));
		}
	}
	
	 private void Start()
     {
		// Keeps the manager, and with it the ball and fade created as its children, alive across
		// scene loads.
		DontDestroyOnLoad(_gameobject);
	}

	protected void Awake() 
	{
		AssetCacheManager.downloadProgressUpdateEvent += Instance.ManuallyUpdateLoadProgress;
	}
	
	protected void Destroy()
	{
		AssetCacheManager.downloadProgressUpdateEvent -= Instance.ManuallyUpdateLoadProgress;
	}
}
