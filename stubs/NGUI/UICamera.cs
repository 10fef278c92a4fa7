// Stand-in for NGUI's UICamera: delivers the user's actions to GameObjects as NGUI's messages (OnPress, OnSelect, OnClick, OnDrag...).
using UnityEngine;

public class UICamera : CBaseComponent
{
	public class MouseOrTouch
	{
		public Vector2 pos;
		public GameObject current;
		public GameObject pressed;
		public GameObject dragged;
	}

	public static int currentTouchID = -100;
	public static MouseOrTouch currentTouch;
	public static Camera currentCamera;
	public static Vector2 lastTouchPosition = Vector2.zero;
	public static Vector3 lastWorldPosition = Vector3.zero;

	static GameObject s_Selected;
	internal static GameObject hoveredObject;

	public static bool isOverUI { get { return currentTouch != null; } }

	public Camera cachedCamera { get { return GetCachedComponent<Camera>(); } }

	/// <summary>The host's and tests' way in: a left-button tap on the GameObject (OnPress(true), OnSelect, OnPress(false), OnClick), if it is active;
	/// button -2 is the right mouse button's click.</summary>
	public static void Click(GameObject go, int button = -1)
	{
		if (go == null || !go.activeInHierarchy)
			return;
		MouseOrTouch touch = BeginTouch(go, button);
		Notify(go, "OnPress", true);
		Select(go);
		Notify(touch.pressed, "OnPress", false);
		if (touch.pressed == touch.current)
			Notify(touch.pressed, "OnClick", null);
		currentTouch = null;
		currentTouchID = -100;
	}

	/// <summary>The host's and tests' way in: the UIInput on the GameObject is selected, gets the text (onChange) and is submitted (onSubmit), as the keyboard's Done does;
	/// on a UIPopupList the item of that text is picked (onChange), as a tap on it in the open list does; on a UISlider the value (0 to 1) is set, as a drag of its thumb there does.</summary>
	public static void Type(GameObject go, string text)
	{
		UIPopupList list = go != null && go.activeInHierarchy ? go.GetComponent<UIPopupList>() : null;
		if (list != null && list.enabled && list.items.Contains(text))
			list.value = text;
		UISlider slider = go != null && go.activeInHierarchy ? go.GetComponent<UISlider>() : null;
		if (slider != null && float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v))
			slider.value = v;
		UIInput input = go != null && go.activeInHierarchy ? go.GetComponent<UIInput>() : null;
		if (input == null)
			return;
		Select(go);
		input.value = text;
		input.Submit();
		if (s_Selected == go)
			Select(null);
	}

	/// <summary>The host's and tests' way in: a press on the GameObject dragged by delta screen pixels, then released (OnPress, OnDragStart, OnDrag, OnDragEnd).</summary>
	public static void Drag(GameObject go, Vector2 delta)
	{
		if (go == null || !go.activeInHierarchy)
			return;
		MouseOrTouch touch = BeginTouch(go);
		Notify(go, "OnPress", true);
		Select(go);
		Notify(touch.dragged, "OnDragStart", null);
		touch.pos += delta;
		lastTouchPosition = touch.pos;
		Notify(touch.dragged, "OnDrag", delta);
		hoveredObject = null;
		Notify(touch.dragged, "OnDragEnd", null);
		Notify(touch.pressed, "OnPress", false);
		currentTouch = null;
		currentTouchID = -100;
	}

	static MouseOrTouch BeginTouch(GameObject go, int button = -1)
	{
		currentTouchID = button;
		currentCamera = NGUITools.FindCameraForLayer(go.layer);
		Vector2 pos = currentCamera != null ? (Vector2)currentCamera.WorldToScreenPoint(go.transform.position) : new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
		currentTouch = new MouseOrTouch { pos = pos, current = go, pressed = go, dragged = go };
		lastTouchPosition = pos;
		lastWorldPosition = go.transform.position;
		hoveredObject = go;
		return currentTouch;
	}

	static void Select(GameObject go)
	{
		if (s_Selected == go)
			return;
		GameObject old = s_Selected;
		s_Selected = null;
		Notify(old, "OnSelect", false);
		s_Selected = go;
		Notify(go, "OnSelect", true);
	}

	static void Notify(GameObject go, string funcName, object obj)
	{
		if (go != null && go.activeInHierarchy)
			go.SendMessage(funcName, obj, SendMessageOptions.DontRequireReceiver);
	}
}
