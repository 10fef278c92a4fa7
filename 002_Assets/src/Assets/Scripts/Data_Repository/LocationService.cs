/*
 * Finds the player's latitude and longitude. It first tries the device location service in a
 * coroutine with a timeout, and falls back to an HTTP GeoIP lookup. Callers queue a callback, so
 * overlapping requests share one lookup. Every queued callback gets the success flag and the queue
 * is then cleared. Results, state and the time of the last success are static. TryGetLocation
 * reuses a success for fifteen minutes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BestHTTP;
using UnityEngine;

/// <summary>
/// Provides location services to game, utilizes GPS when available
/// and falls back to IP Address based logic otherwise
/// </summary>
public class LocationService : Singleton<LocationService>
{
  /// <summary>
  /// Inactive before any lookup, Waiting while one runs, then Success or Fail.
  /// </summary>
  public enum State
  {
    Inactive,
    Waiting,
    Success,
    Fail
  }

  public static State ServiceState { get; private set; }
  public static float Longitude { get; private set; }
  public static float Latitude { get; private set; }

  private const int GPS_REFRESH_WINDOW = 900000; // 15 minutes
  /// <summary>
  /// Used both as the device-initialisation wait and as the fallback HTTP timeout.
  /// </summary>
  private const int GPS_TIMEOUT = 7500; // Seven and a half seconds

  /// <summary>
  /// Pending callbacks. A non-empty list means a lookup is already running.
  /// </summary>
  private readonly List<Callback<bool>> m_Callbacks = new List<Callback<bool>>();

  public static DateTime LastLocationUpdate { get; private set; }

  /// <summary>
  /// Null entries are skipped; GetLocation queues null when no callback is given. Clearing
  /// afterwards lets the next GetLocation start a new run.
  /// </summary>
  private void CallCallbacks(bool success)
  {
    foreach (var cb in m_Callbacks)
    {
      if (cb != null)
      {
        cb(success);
      }
    }
    m_Callbacks.Clear();
  }

  private void Awake()
  {
    ServiceState = State.Inactive;
    // Duplicate instances destroy themselves, and only the first survives scene loads.
    if (Instance != this)
    {
      Destroy(_gameobject);
    }
    else
    {
      DontDestroyOnLoad(_gameobject);
    }
  }

  /// <summary>
  /// Attempts to get the player's locaiton if 15 minutes have passed
  /// since the last succesful pull.
  /// </summary>
  /// <param name="successCB">Callback when location has been acquired</param>
  public void TryGetLocation(Callback<bool> successCB = null)
  {
    // Refreshes if 900000 ms have passed, or the last attempt failed, or none has run. For
    // example, a success 5 minutes ago gives 300000 < 900000, so the callback gets true at once.
    // In the Waiting state it gets false.
    if ((DateTime.UtcNow - LastLocationUpdate).TotalMilliseconds >= GPS_REFRESH_WINDOW ||
        ServiceState == State.Fail || ServiceState == State.Inactive)
    {
      GetLocation(successCB);
    }
    else
    {
      Debug.Log("LocationService.TryGetLocation() -> Last GPS check succeeded " +
                (DateTime.UtcNow - LastLocationUpdate).TotalSeconds + " ago. Skipping refresh.");
      if (successCB != null)
      {
        successCB(ServiceState == State.Success);
      }
    }
  }

  /// <summary>
  /// Gets the player's current location
  /// </summary>
  /// <param name="successCB">Callback when the geo location has been determined</param>
  public void GetLocation(Callback<bool> successCB = null)
  {
    m_Callbacks.Add(successCB);
    // Only the first queued caller starts the coroutine, and later callers wait for that run's
    // result.
    if (m_Callbacks.Count == 1)
    {
      Debug.Log("LocationService.GetLocation() -> Kicking off location check.");
      StartCoroutine(Run());
    }
  }

  private IEnumerator Run()
  {
    ServiceState = State.Waiting;
    // First, check if user has location service enabled
    if (!Input.location.isEnabledByUser)
    {
      Debug.Log("Location services not enabled...");
      // The fallback invokes the queued callbacks when its HTTP request completes.
      FallBackLocation();
      AnalyticsManager.LogEvent("LOCATION.DISABLED");
      yield break;
    }
    // Start GPS service, specifying desired accuracy in meters
    Input.location.Start(500f);

    // Wait until service initializes
    DateTime startTime = DateTime.UtcNow;
    // Polls once per frame until the status leaves Initializing or 7500 ms pass.
    while (Input.location.status == LocationServiceStatus.Initializing && (DateTime.UtcNow - startTime).TotalMilliseconds <= GPS_TIMEOUT)
    {
      yield return null;
    }

    // Elapsed time past the limit counts as a timeout, whatever the status is now.
    if ((DateTime.UtcNow - startTime).TotalMilliseconds > GPS_TIMEOUT)
    {
      print("LocationService -> Timed out");
      FallBackLocation();
      AnalyticsManager.LogEvent("LOCATION.DISABLED");
    }
    else if (Input.location.status == LocationServiceStatus.Failed)
    {
      print("LocationService -> Unable to determine device location");
      FallBackLocation();
      AnalyticsManager.LogEvent("LOCATION.DISABLED");
    }
    else
    {
      // Access granted and location value could be retrieved
      print("LocationService -> Location: " + Input.location.lastData.latitude + ", " + Input.location.lastData.longitude);
      Longitude = Input.location.lastData.longitude;
      Latitude = Input.location.lastData.latitude;
      LastLocationUpdate = DateTime.UtcNow;
      ServiceState = State.Success;
      CallCallbacks(true);
      AnalyticsManager.LogEvent("LOCATION.ENABLED");
    }

    // The disabled branch exits before Start, so Stop only runs for attempts that started the
    // service.
    Input.location.Stop();
  }

  private void LoadOffice()
  {
    ServiceState = State.Waiting;
    // Waits a random 0.5 to 8 seconds, and a d100 roll above 95 reports failure. Otherwise fixed
    // coordinates are stored.
    float delay = CRandomizer.rRandomInRange(0.5f, 8f);
    bool artificialFail = CRandomizer.nRollD100 > 95;
    Debug.Log("Loading Office Coordinates -> Artificial Delay: " + delay + ", Artificial Fail: " + artificialFail);
    CoroutineSlave.Delay(() =>
    {
      if (artificialFail)
      {
        ServiceState = State.Fail;
        CallCallbacks(false);
      }
      else
      {
        Latitude = 37.233845f;
        Longitude = -121.974266f;
        ServiceState = State.Success;
        LastLocationUpdate = DateTime.UtcNow;
        CallCallbacks(true);
      }
    }, delay);
  }

  private void FallBackLocation()
  {
    ServiceState = State.Waiting;
    HTTPRequest req = new HTTPRequest(new Uri("http://www.telize.com/geoip"), (originalRequest, response) =>
    {
      // If the object doesn't exist, get out.
      if (this == null) return;
      // A null or unsuccessful response marks the service as failed.
      if (response == null || response.IsSuccess == false)
      {
        ServiceState = State.Fail;
        CallCallbacks(false);
      }
      else
      {
        JSONObject json = new JSONObject(response.DataAsText);
        if (json.IsNull == false)
        {
          // A missing field falls back to 0.
          Latitude = json.Get("latitude", 0f);
          Longitude = json.Get("longitude", 0f);
          ServiceState = State.Success;
          LastLocationUpdate = DateTime.UtcNow;
          CallCallbacks(true);
        }
        else
        {
          ServiceState = State.Fail;
          CallCallbacks(false);
        }
      }
    })
    {
      // Caching is off, so each fallback makes a fresh lookup. It allows 5 s to connect and 7.5 s
      // in total.
      DisableCache = true,
      ConnectTimeout = TimeSpan.FromSeconds(5),
      Timeout = TimeSpan.FromMilliseconds(GPS_TIMEOUT)
    };
    req.Send();
  }
}
