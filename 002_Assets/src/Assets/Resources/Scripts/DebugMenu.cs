/*
 * Debug panel behaviour for developer cheats. A tween slides the menu in and out, and each public
 * method is a button handler: opening the user's admin page, bumping the level through an HTTP
 * write, logging out to the splash scene, showing info popups, toggling the language or server
 * info, or opening the network test scene. TweenFinished ties the full-screen close tapper to the
 * tween direction, so tapping out works only while the menu is open.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

public class DebugMenu : MonoBehaviour {
  public TweenPosition Tweener;
  public Collider CloseTapper;
  
  public void Start() {
    // Colours the debug button yellow in both its normal and disabled states. Objects without a
    // UIButton are left unchanged.
    UIButton debugButton = this.GetComponent<UIButton>();
    if(debugButton != null) {
      debugButton.defaultColor = UnityEngine.Color.yellow;
      debugButton.disabledColor = UnityEngine.Color.yellow;
    }
  }

  /// <summary>
  /// Meant as the tween's finish callback. Forward means the menu has just opened, so the close
  /// tapper is switched on; after the reverse play it is switched off.
  /// </summary>
  public void TweenFinished() {
    // Disable tapping out to click nothing when hovering over a button.
    if(this.Tweener.direction == AnimationOrTween.Direction.Forward) {
      CloseTapper.enabled = true;
    } else {
      CloseTapper.enabled = false;
    }
  }
  
	#region Debug Cheats

	public void GodMode() {
    // Opens the current user's admin page in the external browser. The address is built from the
    // host URL and the user's Uid.
    Application.OpenURL(NetworkManager.GetHostUrl + "/admin/user/" + User.Me.Uid);
  }

  public void DebugLevelUp() {
    JSONObject o = new JSONObject();
    // Asks the server to set the level to one above the locally known level, e.g. level 7 sends 8.
    o.AddField("level", User.Me.Level + 1);
    NetworkManager.WriteHTTP("cyvavel.setLevel", o);
  }

  public void OnDebugLogoutPressed() {
    SoundManager.StopMusic();

    // Routine must be launched with the CoroutineSlave, because if we launch it with StartCoroutine, the
    // routine will be destroyed when we load a new scene, which would prevent the Complete() callback below
    // from firing.
    CoroutineSlave.Begin(Singleton<LevelTransitionManager>.Instance.ShowLoadingPopup());
    // The cleanup runs as the fade's callback. Stored data, preferences, scene history, cached
    // ads, the session and cached asset files are wiped only after the fade, and then Splash is
    // loaded.
    Singleton<LevelTransitionManager>.Instance.ShowFade(
      new Callback(() => {
        DataStore.Clear();
        UserPreferences.Clear();
        Singleton<LevelTransitionManager>.Instance.ClearHistory();
        AdvertisementBannerManager.ClearCachedAds();
        User.Logout();
        
        // Facebook logout is attempted only when preferences flag the device as Facebook capable.
        if(UserPreferences.FBCapable) {
          FacebookManager.Logout();
        }

        AssetCacheManager.ClearSaves();
        AssetCacheManager.ClearTemp();
        Singleton<LevelTransitionManager>.Instance.LoadScene("Splash", false, false, null, true, true, true, true);
      })
    );
  }

  public void OnDebugToggleLogPressed() {
    Singleton<LogManager>.Instance.ManagerEnabled = !Singleton<LogManager>.Instance.ManagerEnabled;
  }

  public void OnDebugShowUnlockedShooterPressed() {
    List<string> validShooters = new List<string>{
      "shoot-jetfire-a", "shoot-ratchet-a", "shoot-shocktopus-a", "shoot-arcee-a",
      "shoot-barricade-a", "shoot-ravage-a", "shoot-blur-a", "shoot-frenzy-a",
      "shoot-rumble-a", "shoot-cujo-a", "shoot-shockwave-a", "shoot-skywarp-a",
      "shoot-thundercracker-a", "shoot-bumblebee-a", "shoot-hotrod-a", "shoot-mekka-a", "shoot-bombshell-a",
    };

    List<string> targetShooters = new List<string>(3);
    // Draws three ids independently from the list, so the same shooter can appear more than once.
    for(int i = 0; i < 3; i++) {
      targetShooters.Add(validShooters[CRandomizer.nRandomInRange(0, validShooters.Count - 1)]);
    }
    UnlockedShootersWindow.OpenWindow(targetShooters);

    // Plays the menu tween backwards so the menu closes behind the new window; TweenFinished then
    // disables the close tapper.
    this.Tweener.PlayReverse();
  }

  public void OnDebugForceBumblebeePressed() {
    // Both DataStore entries must be written before LoadScene runs so they are in place when the
    // Buy scene starts.
    DataStore.Add("forceShooterPurchase", "shoot-bumblebee-a");
    DataStore.Add("targetShop", "Shooters");
    Singleton<LevelTransitionManager>.Instance.LoadScene("Buy", true, false, null, false, true, true, false);
  }

  public void OnDebugShowDeviceDetails() {
    PopupManager.SpawnToast("::::: Device Details :::::", string.Format(
      "OS: {0}\nType: {1}\nModel: {2}\nName: {3}\nProcessor Type: {4}\nProcessor Count: {5}\nMemory: {6}",
      SystemInfo.operatingSystem,
      SystemInfo.deviceType,
      SystemInfo.deviceModel,
      SystemInfo.deviceName,
      SystemInfo.processorType,
      SystemInfo.processorCount,
      SystemInfo.systemMemorySize));
  }

  public void OnDebugShowGraphicsDeviceDetails() {
    // Counts skinned and plain mesh renderers under the first OpenShooterController found. With no
    // shooter in the scene the complexity shows 0.
    int meshCount = 0;
    var shooter = FindObjectOfType<OpenShooterController>();
    if (shooter != null) {
      meshCount += shooter.GetComponentsInChildren<SkinnedMeshRenderer>().Length;
      meshCount += shooter.GetComponentsInChildren<MeshRenderer>().Length;
    }

    PopupManager.SpawnToast("::::: Graphics Device Details :::::", string.Format(
      "Type: {0}\nVendor: {1}\nName: {2}\nVersion: {3}\nMemory: {4}\nMulti-Threaded: {5}\nEquipped Shooter Complexity: {6}",
      SystemInfo.graphicsDeviceType,
      SystemInfo.graphicsDeviceVendor + " (" + SystemInfo.graphicsDeviceVendorID + ")",
      SystemInfo.graphicsDeviceName + " (" + SystemInfo.graphicsDeviceID + ")",
      SystemInfo.graphicsDeviceVersion,
      SystemInfo.graphicsMemorySize,
      SystemInfo.graphicsMultiThreaded,
      meshCount));
  }

  public void DoubleDoubleClick() {
    // Any language other than DOUBLEDOUBLE switches to it, and DOUBLEDOUBLE switches back to
    // English. Both the stored preference and Localization.language are set, so the two stay in
    // step.
    if(UserPreferences.Lang != Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.DOUBLEDOUBLE]) {
      UserPreferences.Lang = Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.DOUBLEDOUBLE];
      Debug.Log(UserPreferences.Lang);
      Localization.language = UserPreferences.Lang;
    } else {
      UserPreferences.Lang = Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.ENGLISH];
      Debug.Log(UserPreferences.Lang);
      Localization.language = UserPreferences.Lang;
    }
  }
  #endregion

  #region Settings Cheats

  public void OnToggleSettingsServerInfo() {
    CSettings.ShowServerInfo = !CSettings.ShowServerInfo;
  }

  public void OnPerformNetworkTest() {
    Singleton<LevelTransitionManager>.Instance.LoadScene("TestNetwork", true, false, null, true, true, true, true);
  }

  #endregion
}
