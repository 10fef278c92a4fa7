/*
 * Entry scene for the performance test loop. On its first run it switches to the DEV build mode,
 * loads config, refreshes asset lists, deletes the on-disk cache, uploads device stats and loads
 * shooter data. Later runs, with the static WasConfigLoaded flag set, go straight to loading
 * shooter data. Once the data is loaded, BeginTest steps the quality value down by one from the
 * previous run and loads the test scene. It quits the application when the result is Max or Nil.
 */
using UnityEngine;
using System.IO;
using System.Collections;

namespace PerformanceTest
{
  public class PerformanceTestSplash : CBaseComponent {
    public string TestShooter = "shoot-ratchet-a";
    public float TestLength = 30f;
    
    /// <summary>
    /// Static, so it survives the scene loads between runs. It is set once the asset lists load and
    /// cleared on config failure.
    /// </summary>
    private static bool WasConfigLoaded = false;
    
    void Start() {
      Application.targetFrameRate = 60;

      ClearCache();
      if (!WasConfigLoaded) {
        Debug.Log("< - - - - - Setting build mode to DEV for testing.");
        NetworkManager.SetBuildMode("DEV", delegate() {
          ConfigData.LoadConfig(ConfigLoaded);
        }, false, false);
      } else {
        ShooterData.Load();
        StartCoroutine(WaitForShooterData());
      }
    }
    
    private void ConfigLoaded(bool success) {
      if (success) {
        Debug.Log("< - - - - - Config successfully loaded, downloading asset lists.");
        AssetCacheManager.RefreshAssetHost(AssetListsLoaded, true);
      } else {
        WasConfigLoaded = false;
        Debug.LogError("< - - - - - Config could not be loaded.  This test has failed.");
        EmergencyBailout();
      }
    }
    
    private void AssetListsLoaded() {
      Debug.Log("< - - - - - Asset lists successfully loaded, clearing stored cache data for testing.");
      WasConfigLoaded = true;

      // Deletes the base cache directory recursively, so the test scene downloads the shooter
      // assets from scratch.
      if (Directory.Exists(AssetCacheManager.BaseCachePath))
        Directory.Delete(AssetCacheManager.BaseCachePath, true);

      SendDeviceStats();

      ShooterData.Load();
      StartCoroutine(WaitForShooterData());
    }
    
    private IEnumerator WaitForShooterData() {
      // Polls once a second while the shooter data is still loading.
      while (AssetCacheManager.GetState(typeof(ShooterData)) == State.Loading) {
        yield return new WaitForSeconds(1f);
      }
      if (AssetCacheManager.GetState(typeof(ShooterData)) == State.Loaded) {
        BeginTest();
      } else {
        Application.LoadLevel("TestPerformance");
      }
    }
    
    private void ClearCache() {
      AssetCacheManager.ClearCache(false);
    }
    
    private void BeginTest() {
      // Quality is read from the previous Params before they are replaced. The default Max becomes
      // the value one below it on the first pass, and each return to this scene steps it down once
      // more.
      PerformanceTestScene.Params = new TestParams { Shooter = TestShooter, Length = TestLength, Quality = (DeviceQualityManager.Quality)((int)PerformanceTestScene.Params.Quality - 1) };
      // Landing on Max or Nil ends the whole sequence by quitting the application.
      if (PerformanceTestScene.Params.Quality == DeviceQualityManager.Quality.Max || PerformanceTestScene.Params.Quality == DeviceQualityManager.Quality.Nil) {
        EmergencyBailout();
        return;
      }
      Application.LoadLevel("TestPerformance");
    }

    public static void EmergencyBailout() {
      Application.Quit();
    }
    
    private void SendDeviceStats() {
      JSONObject stats = JSONObject.obj;
      stats.AddField("systemMemory", SystemInfo.systemMemorySize);
      stats.AddField("cpuCount", SystemInfo.processorCount);
      stats.AddField("cpuType", SystemInfo.processorType);
      stats.AddField("gpuMemory", SystemInfo.graphicsMemorySize);
      stats.AddField("gpuThreaded", SystemInfo.graphicsMultiThreaded);
      stats.AddField("gpuAPI", SystemInfo.graphicsDeviceType.ToString());
      
      JSONObject data = JSONObject.obj;
      data.AddField("device", SystemInfo.deviceModel);
      data.AddField("stats", stats);

      // The upload result is only logged; the test does not wait for it.
      NetworkManager.WriteHTTP("perfTest.device", data, delegate(NetworkException ex, JSONObject json) {
        if(json != null) {
          Debug.Log("< - - - - - Completed upload of device stats.");
        } else {
          Debug.LogWarning("< - - - - - Failed to upload device stats.");
        }
      }, "POST");
    }

  }
}
