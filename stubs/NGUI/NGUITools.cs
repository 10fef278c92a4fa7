// Stand-in for NGUI's helpers NGUITools and NGUIMath, holding what the game calls.
using System.Linq;
using UnityEngine;

public static class NGUITools
{
	public static GameObject AddChild(GameObject parent) { return Attach(new GameObject(), parent); }
	public static GameObject AddChild(GameObject parent, GameObject prefab) { return Attach(Object.Instantiate(prefab), parent); }

	static GameObject Attach(GameObject go, GameObject parent)
	{
		if (go != null && parent != null)
		{
			Transform t = go.transform;
			t.parent = parent.transform;
			t.localPosition = Vector3.zero;
			t.localRotation = Quaternion.identity;
			t.localScale = Vector3.one;
			go.layer = parent.layer;
		}
		return go;
	}

	public static T AddChild<T>(GameObject parent, GameObject prefab) where T : Component
	{
		GameObject go = AddChild(parent, prefab);
		return go != null ? go.GetComponent<T>() : null;
	}

	public static T AddMissingComponent<T>(this GameObject go) where T : Component
	{
		T comp = go.GetComponent<T>();
		return comp != null ? comp : go.AddComponent<T>();
	}

	public static void SetLayer(GameObject go, int layer)
	{
		go.layer = layer;
		Transform t = go.transform;
		for (int i = 0; i < t.childCount; i++)
			SetLayer(t.GetChild(i).gameObject, layer);
	}

	public static void SetActive(GameObject go, bool state)
	{
		if (go != null)
			go.SetActive(state);
	}

	public static bool GetActive(Behaviour mb) { return mb != null && mb.enabled && mb.gameObject.activeInHierarchy; }

	public static GameObject GetRoot(GameObject go) { return go.transform.root.gameObject; }

	public static Camera FindCameraForLayer(int layer)
	{
		int mask = 1 << layer;
		foreach (UICamera uiCam in Object.FindObjectsOfType<UICamera>())
		{
			Camera cam = uiCam.cachedCamera;
			if (cam != null && (cam.cullingMask & mask) != 0)
				return cam;
		}
		return Object.FindObjectsOfType<Camera>().FirstOrDefault(cam => cam.enabled && (cam.cullingMask & mask) != 0);
	}

	public static void UpdateWidgetCollider(GameObject go)
	{
		BoxCollider box = go != null ? go.GetComponent<BoxCollider>() : null;
		UIWidget w = box != null ? go.GetComponent<UIWidget>() : null;
		if (w == null)
			return;
		Rect r = w.localRect;
		box.center = new Vector3(r.x + r.width * 0.5f, r.y + r.height * 0.5f, 0f);
		box.size = new Vector3(r.width, r.height, 0f);
	}
}

public static class NGUIMath
{
	internal static Vector2 GetPivotOffset(UIWidget.Pivot pv)
	{
		Vector2 v = Vector2.zero;
		if (pv == UIWidget.Pivot.Top || pv == UIWidget.Pivot.Center || pv == UIWidget.Pivot.Bottom)
			v.x = 0.5f;
		else if (pv == UIWidget.Pivot.TopRight || pv == UIWidget.Pivot.Right || pv == UIWidget.Pivot.BottomRight)
			v.x = 1f;
		if (pv == UIWidget.Pivot.Left || pv == UIWidget.Pivot.Center || pv == UIWidget.Pivot.Right)
			v.y = 0.5f;
		else if (pv == UIWidget.Pivot.TopLeft || pv == UIWidget.Pivot.Top || pv == UIWidget.Pivot.TopRight)
			v.y = 1f;
		return v;
	}

	// The bounds of the active widgets under content (all of them if considerInactive), in relativeTo's local space.
	internal static Bounds CalculateRelativeWidgetBounds(Transform relativeTo, Transform content, bool considerInactive)
	{
		bool any = false;
		var b = new Bounds(Vector3.zero, Vector3.zero);
		foreach (UIWidget w in content.GetComponentsInChildren<UIWidget>(considerInactive))
		{
			Rect r = w.localRect;
			foreach (Vector3 corner in new[] { new Vector3(r.x, r.y), new Vector3(r.x + r.width, r.y + r.height) })
			{
				Vector3 p = relativeTo.InverseTransformPoint(w.transform.TransformPoint(corner));
				if (any)
					b.Encapsulate(p);
				else
					b = new Bounds(p, Vector3.zero);
				any = true;
			}
		}
		return b;
	}

	public static Vector3 WorldToLocalPoint(Vector3 worldPos, Camera worldCam, Camera uiCam, Transform relativeTo)
	{
		worldPos = uiCam.ViewportToWorldPoint(worldCam.WorldToViewportPoint(worldPos));
		Transform parent = relativeTo != null ? relativeTo.parent : null;
		return parent != null ? parent.InverseTransformPoint(worldPos) : worldPos;
	}

	public static void OverlayPosition(this Transform trans, Transform target)
	{
		Camera myCam = NGUITools.FindCameraForLayer(trans.gameObject.layer);
		Camera worldCam = NGUITools.FindCameraForLayer(target.gameObject.layer);
		if (myCam == null || worldCam == null)
			return;
		Vector3 worldPos = myCam.ViewportToWorldPoint(worldCam.WorldToViewportPoint(target.position));
		Transform parent = trans.parent;
		trans.localPosition = parent != null ? parent.InverseTransformPoint(worldPos) : worldPos;
	}
}
