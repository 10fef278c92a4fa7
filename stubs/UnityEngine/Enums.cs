// Stand-in for UnityEngine's enums, with Unity's values, holding the members the game uses.
using System;

namespace UnityEngine
{
	public enum KeyCode
	{
		Escape = 27, Space = 32, Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, BackQuote = 96,
		A = 97, D = 100, E = 101, I = 105, J = 106, K = 107, L = 108, Q = 113, S = 115, W = 119, Delete = 127,
		UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
		LeftShift = 304, LeftControl = 306, LeftAlt = 308, LeftCommand = 310, Menu = 319, Mouse0 = 323
	}

	public enum TouchPhase { Began = 0, Moved = 1, Ended = 3 }

	public enum RuntimePlatform { IPhonePlayer = 8, Android = 11, LinuxPlayer = 13 }

	public enum SystemLanguage { English = 10 }

	public enum NetworkReachability { NotReachable = 0, ReachableViaCarrierDataNetwork = 1, ReachableViaLocalAreaNetwork = 2 }

	public enum ScreenOrientation { Portrait = 1 }

	public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

	public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2 }

	public enum ForceMode2D { Force = 0, Impulse = 1 }

	[Flags]
	public enum RigidbodyConstraints
	{
		None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8,
		FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeAll = 126
	}

	public enum Space { World = 0, Self = 1 }

	public enum CameraClearFlags { Color = 2, Depth = 3 }

	public enum FontStyle { Bold = 1 }

	public enum TextureFormat { ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

	public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

	public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

	public enum RenderTextureFormat { ARGB32 = 0 }

	public enum WrapMode { Default = 0 }

	public enum LocationServiceStatus { Stopped = 0, Initializing = 1, Running = 2, Failed = 3 }
}
