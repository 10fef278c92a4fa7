// Stand-in for UnityEngine.Input, Touch and the location service: values that the host or a test sets for the frame.
using System.Collections.Generic;

namespace UnityEngine
{
	public struct Touch
	{
		public Vector2 position { get; set; }
		public TouchPhase phase { get; set; }
	}

	public struct LocationInfo
	{
		public float latitude { get; set; }
		public float longitude { get; set; }
	}

	/// <summary>The device's location service: it has a fix only where the host sets one (SetFix), as a phone's GPS reports it.</summary>
	public class LocationService
	{
		LocationInfo? m_Fix;

		public bool isEnabledByUser { get { return m_Fix.HasValue; } }
		public LocationServiceStatus status { get; private set; } = LocationServiceStatus.Stopped;
		public LocationInfo lastData { get { return m_Fix ?? new LocationInfo(); } }
		public void Start(float desiredAccuracyInMeters) { status = m_Fix.HasValue ? LocationServiceStatus.Running : LocationServiceStatus.Failed; }
		public void Stop() { status = LocationServiceStatus.Stopped; }

		/// <summary>The host's setting: the device reports this place from now on.</summary>
		public void SetFix(float latitude, float longitude) { m_Fix = new LocationInfo { latitude = latitude, longitude = longitude }; }
	}

	public static class Input
	{
		static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
		static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
		static readonly List<Touch> s_Touches = new List<Touch>();
		static LocationService s_Location = new LocationService();

		public static Vector3 mousePosition { get; set; }
		public static bool multiTouchEnabled { get; set; }
		public static bool touchSupported { get { return false; } }
		public static LocationService location { get { return s_Location; } }
		public static int touchCount { get { return s_Touches.Count; } }
		public static Touch GetTouch(int index) { return s_Touches[index]; }

		public static bool GetKey(KeyCode key) { return s_Held.Contains(key); }
		public static bool GetKeyDown(KeyCode key) { return s_Down.Contains(key); }
		public static bool GetMouseButtonDown(int button) { return s_Down.Contains(KeyCode.Mouse0 + button); }

		/// <summary>The host's key: held (and down in the frame it is pressed) until released.</summary>
		public static void SetKey(KeyCode key, bool held)
		{
			if (held && s_Held.Add(key))
				s_Down.Add(key);
			else if (!held)
				s_Held.Remove(key);
		}

		/// <summary>The host's touches for the next frame; the mouse follows the first.</summary>
		public static void SetTouches(params Touch[] touches)
		{
			s_Touches.Clear();
			s_Touches.AddRange(touches);
			if (touches.Length > 0)
				mousePosition = touches[0].position;
		}

		internal static void EndFrame() { s_Down.Clear(); }

		internal static void Reset()
		{
			s_Held.Clear();
			s_Down.Clear();
			s_Touches.Clear();
			s_Location = new LocationService();
			mousePosition = Vector3.zero;
		}
	}

	public static class Screen
	{
		public static int width { get { return 720; } }
		public static int height { get { return 1280; } }
		public static ScreenOrientation orientation { get; set; } = ScreenOrientation.Portrait;
		public static bool autorotateToPortrait { get; set; }
		public static bool autorotateToPortraitUpsideDown { get; set; }
		public static bool autorotateToLandscapeLeft { get; set; }
		public static bool autorotateToLandscapeRight { get; set; }
	}
}
