/*
 * Runs one rendering benchmark driven by the static Params. Start confirms the shooter's assets
 * are downloaded and then initializes the render, timing each stage. Update spins the model and
 * counts frames until Params.Length seconds pass. The results, with device model, shooter id and
 * quality, are posted to the server, and the splash scene then loads to set up the next run. A
 * failed shooter lookup or download returns straight to the splash scene.
 */
using UnityEngine;

namespace PerformanceTest
{
  public class PerformanceTestScene : CBaseComponent {

    /// <summary>
    /// Stages advance from Downloading to Loading, Testing and Uploading, then return to Inactive
    /// after the upload reply. Update acts only in Testing.
    /// </summary>
    private enum State { Inactive, Downloading, Loading, Testing, Uploading }
    
    public OpenShooterRender OpenShooterRender;
    
    private ShooterData m_ShooterData;
    
    private System.DateTime m_DownloadStart;
    private System.DateTime m_LoadStart;
    private System.DateTime m_TestStart;
    
    private State m_State;
    
    /// <summary>
    /// Set by the splash scene before this scene loads; being static, it survives the scene change.
    /// </summary>
    public static TestParams Params = new TestParams();
    private Results m_Results = new Results();
    
    /// <summary>
    /// Degrees per second about the world up axis while testing.
    /// </summary>
    public float RotationSpeed = 10f;
    
    private float m_Timer;
    
    void Awake() {
      Debug.Log("< - - - - - Starting " + Params.Length + "s test of " + Params.Shooter + " for setting: " + Params.Quality);
      m_Timer = Params.Length;
      m_ShooterData = ShooterData.GetShooterFromID(Params.Shooter);
      if (m_ShooterData == null) {
        Debug.LogError("< - - - - - Shooter data was null!");
        Application.LoadLevel("TestPerformanceSplash");
      }
    }
    
    void Start() {
      m_DownloadStart = System.DateTime.UtcNow;
      m_State = State.Downloading;
      m_ShooterData.ConfirmAssets(delegate(bool success) {
        if (success) {
          // Download time runs from Start to the asset confirmation callback, in milliseconds.
          m_Results.DownloadTime = (long)(System.DateTime.UtcNow - m_DownloadStart).TotalMilliseconds;
          m_LoadStart = System.DateTime.UtcNow;
          m_State = State.Loading;
          OpenShooterRender.ShooterItemID = PerformanceTestScene.Params.Shooter;
          OpenShooterRender.Initialize(delegate() {
            m_Results.LoadTime = (long)(System.DateTime.UtcNow - m_LoadStart).TotalMilliseconds;
            // Mesh counts are read from the loaded model before the timed phase starts.
            m_Results.SkinnedMeshCount = (uint)OpenShooterRender.GetOpenModel.GetComponentsInChildren<SkinnedMeshRenderer>().Length;
            m_Results.MeshCount = (uint)OpenShooterRender.GetOpenModel.GetComponentsInChildren<MeshRenderer>().Length;
            m_TestStart = System.DateTime.UtcNow;
            m_State = State.Testing;
          });
        } else {
          Debug.LogError("< - - - - - Download Failed, test canceled!");
          Application.LoadLevel("TestPerformanceSplash");
        }
      }, null, false);
    }
    
    void Update() {
      if(m_State == State.Testing) {
        m_Results.Frames++;
        OpenShooterRender.GetOpenModel.transform.Rotate(Vector3.up * RotationSpeed * Time.deltaTime, Space.World);
  
        // The countdown uses frame delta time, while TestTime is measured by the wall clock.
        m_Timer -= Time.deltaTime;
        if(m_Timer <= 0) {
          m_Results.TestTime = (long)(System.DateTime.UtcNow - m_TestStart).TotalMilliseconds;

          // State leaves Testing before the upload, so Update stops counting frames and the
          // results are sent only once.
          m_State = State.Uploading;
          UploadResults();
        }
      }
    }
    
    private void UploadResults() {
      Debug.Log("< - - - - - Completed " + Params.Length + "s test of " + Params.Shooter + " for shader: " + Params.Quality + "\n\tFPS: " + m_Results.FPS + "("+ m_Results.Frames + "/" + m_Results.TestTime / 1000f + ")");

      JSONObject data = JSONObject.obj;
      data.AddField("device", SystemInfo.deviceModel);
      data.AddField("shooterId", Params.Shooter);
      data.AddField("shaderVariant", Params.Quality.ToString());
      data.AddField("results", m_Results.ToJSON());

      NetworkManager.WriteHTTP("perfTest.complete", data, delegate(NetworkException ex, JSONObject json) {
        if(json != null) {
          Debug.Log("< - - - - - Completed upload of test data.");
        } else {
          Debug.LogError("< - - - - - Failed to upload test data for test.");
        }

        // Whether or not the upload succeeded, the state resets and the splash scene loads.
        m_State = State.Inactive;
        Application.LoadLevel("TestPerformanceSplash");
      }, "POST");
    }

  }


  /// <summary>
  /// Defaults used until the splash scene replaces Params.
  /// </summary>
  public class TestParams {
    public string Shooter = "shoot-ratchet-a";
    public float Length = 30f;
    public DeviceQualityManager.Quality Quality = DeviceQualityManager.Quality.Max;
  }

  public class Results {
    /// <summary>
    /// DownloadTime, LoadTime and TestTime are in milliseconds.
    /// </summary>
    public long DownloadTime;
    public long LoadTime;
    public long TestTime;
    public long Frames;
    public uint SkinnedMeshCount;
    public uint MeshCount;
    
    public float FPS { get { return (float)Frames / (float)TestTime; } }

    /// <summary>
    /// Serializes the raw times and counts; the FPS property is not included.
    /// </summary>
    public JSONObject ToJSON() {
      JSONObject result = JSONObject.obj;
      result.AddField("downloadTime", DownloadTime);
      result.AddField("loadTime", LoadTime);
      result.AddField("testTime", TestTime);
      result.AddField("totalFrames", Frames);
      result.AddField("skinnedMeshes", SkinnedMeshCount);
      result.AddField("meshes", MeshCount);
      return result;
    }
  }
}
