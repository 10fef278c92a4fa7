// Stand-in for NGUI's layout (UIGrid, UITable, UIScrollView, UIDragScrollView, UICenterOnChild, UIWrapContent): grids and tables place their children; scroll views move plainly.
using System;
using System.Collections.Generic;
using UnityEngine;

public class UIGrid : CBaseComponent
{
	public delegate void OnReposition();

	public enum Arrangement { Horizontal, Vertical }

	public enum Sorting { None, Alphabetic, Horizontal, Vertical, Custom }

	public Arrangement arrangement = Arrangement.Horizontal;
	public Sorting sorting = Sorting.None;
	public UIWidget.Pivot pivot = UIWidget.Pivot.TopLeft;
	public int maxPerLine;
	public float cellWidth = 200f;
	public float cellHeight = 200f;
	public bool hideInactive;
	public OnReposition onPreReposition;
	public OnReposition onReposition;
	public Comparison<Transform> onCustomSort;

	public bool repositionNow { set { if (value) enabled = true; } }

	void Start()
	{
		Reposition();
		enabled = false;
	}

	void Update()
	{
		Reposition();
		enabled = false;
	}

	public List<Transform> GetChildList()
	{
		return UITable.ChildList(transform, hideInactive, (UITable.Sorting)sorting, onCustomSort);
	}

	public Transform GetChild(int index)
	{
		List<Transform> list = GetChildList();
		return index < list.Count ? list[index] : null;
	}

	public void Reposition()
	{
		if (onPreReposition != null)
			onPreReposition();
		List<Transform> list = GetChildList();
		int x = 0, y = 0, maxX = 0, maxY = 0;
		foreach (Transform t in list)
		{
			float depth = t.localPosition.z;
			t.localPosition = arrangement == Arrangement.Horizontal
				? new Vector3(cellWidth * x, -cellHeight * y, depth)
				: new Vector3(cellWidth * y, -cellHeight * x, depth);
			maxX = Mathf.Max(maxX, x);
			maxY = Mathf.Max(maxY, y);
			if (++x >= maxPerLine && maxPerLine > 0)
			{
				x = 0;
				++y;
			}
		}
		if (pivot != UIWidget.Pivot.TopLeft)
		{
			Vector2 po = NGUIMath.GetPivotOffset(pivot);
			float fx = arrangement == Arrangement.Horizontal ? Mathf.Lerp(0f, maxX * cellWidth, po.x) : Mathf.Lerp(0f, maxY * cellWidth, po.x);
			float fy = arrangement == Arrangement.Horizontal ? Mathf.Lerp(-maxY * cellHeight, 0f, po.y) : Mathf.Lerp(-maxX * cellHeight, 0f, po.y);
			foreach (Transform t in list)
				t.localPosition = t.localPosition - new Vector3(fx, fy, 0f);
		}
		if (onReposition != null)
			onReposition();
	}
}

public class UITable : CBaseComponent
{
	public delegate void OnReposition();

	public enum Direction { Down, Up }

	public enum Sorting { None, Alphabetic, Horizontal, Vertical, Custom }

	public int columns;
	public Direction direction = Direction.Down;
	public Sorting sorting = Sorting.None;
	public bool hideInactive = true;
	public Vector2 padding = Vector2.zero;
	public OnReposition onPreReposition;
	public OnReposition onReposition;
	public Comparison<Transform> onCustomSort;

	bool mReposition;

	public bool repositionNow
	{
		set
		{
			if (!value)
				return;
			mReposition = true;
			enabled = true;
		}
	}

	void Start()
	{
		Reposition();
		enabled = false;
	}

	void LateUpdate()
	{
		if (mReposition)
			Reposition();
		enabled = false;
	}

	internal static void Sort(List<Transform> list, Sorting sorting)
	{
		if (sorting == Sorting.Alphabetic)
			list.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
		else if (sorting == Sorting.Horizontal)
			list.Sort((a, b) => a.localPosition.x.CompareTo(b.localPosition.x));
		else if (sorting == Sorting.Vertical)
			list.Sort((a, b) => b.localPosition.y.CompareTo(a.localPosition.y));
	}

	List<Transform> GetChildList() { return ChildList(transform, hideInactive, sorting, onCustomSort); }

	// The children that a grid or table lays out, in their order.
	internal static List<Transform> ChildList(Transform parent, bool hideInactive, Sorting sorting, Comparison<Transform> onCustomSort)
	{
		var list = new List<Transform>();
		foreach (Transform t in parent)
			if (!hideInactive || t.gameObject.activeInHierarchy)
				list.Add(t);
		if (sorting == Sorting.Custom)
		{
			if (onCustomSort != null)
				list.Sort(onCustomSort);
		}
		else
			Sort(list, sorting);
		return list;
	}

	public void Reposition()
	{
		mReposition = false;
		if (onPreReposition != null)
			onPreReposition();
		List<Transform> children = GetChildList();
		int rows = columns > 0 ? children.Count / columns + 1 : 1;
		int cols = columns > 0 ? columns : children.Count;
		var bounds = new Bounds[rows, cols];
		var colBounds = new Bounds[cols];
		var rowBounds = new Bounds[rows];
		int x = 0, y = 0;
		foreach (Transform t in children)
		{
			Bounds b = NGUIMath.CalculateRelativeWidgetBounds(t, t, !hideInactive);
			Vector3 scale = t.localScale;
			b.SetMinMax(Vector3.Scale(b.min, scale), Vector3.Scale(b.max, scale));
			bounds[y, x] = b;
			colBounds[x].Encapsulate(b);
			rowBounds[y].Encapsulate(b);
			if (++x >= columns && columns > 0)
			{
				x = 0;
				++y;
			}
		}
		x = y = 0;
		float xOffset = 0f, yOffset = 0f;
		foreach (Transform t in children)
		{
			Bounds b = bounds[y, x];
			Bounds bc = colBounds[x];
			Bounds br = rowBounds[y];
			Vector3 pos = t.localPosition;
			pos.x = xOffset + b.extents.x - b.center.x + padding.x;
			if (direction == Direction.Down)
				pos.y = -yOffset - b.extents.y - b.center.y - padding.y;
			else
				pos.y = yOffset + b.extents.y - b.center.y - (b.size.y - br.size.y) + padding.y;
			xOffset += bc.size.x + padding.x * 2f;
			t.localPosition = pos;
			if (++x >= columns && columns > 0)
			{
				x = 0;
				++y;
				xOffset = 0f;
				yOffset += br.size.y + padding.y * 2f;
			}
		}
		if (onReposition != null)
			onReposition();
	}
}

public class UIScrollView : CBaseComponent
{
	bool mInit;
	Vector3 mStartPosition;
	Vector2 mStartOffset;

	public UIPanel panel { get { return GetCachedComponent<UIPanel>(); } }

	void Start() { Init(); }

	void Init()
	{
		if (mInit)
			return;
		mInit = true;
		mStartPosition = transform.localPosition;
		mStartOffset = panel != null ? panel.clipOffset : Vector2.zero;
	}

	public void ResetPosition()
	{
		Init();
		transform.localPosition = mStartPosition;
		if (panel != null)
			panel.clipOffset = mStartOffset;
	}

	public void MoveRelative(Vector3 relative)
	{
		Init();
		transform.localPosition = transform.localPosition + relative;
		if (panel != null)
			panel.clipOffset = panel.clipOffset - new Vector2(relative.x, relative.y);
	}
}

public class UIDragScrollView : CBaseComponent
{
	public UIScrollView scrollView;
}

public class UICenterOnChild : CBaseComponent
{
	public delegate void OnCenterCallback(GameObject centeredObject);

	public float springStrength = 8f;
	public OnCenterCallback onCenter;

	public void CenterOn(Transform target)
	{
		UIScrollView sv = GetComponentInParent<UIScrollView>();
		GameObject centered = null;
		if (target != null && sv != null && sv.panel != null)
		{
			centered = target.gameObject;
			Vector3 offset = sv.panel.cachedTransform.InverseTransformPoint(target.position) - sv.panel.localCenter;
			offset.z = 0f;
			sv.MoveRelative(-offset);
		}
		if (onCenter != null)
			onCenter(centered);
	}
}

public class UIWrapContent : CBaseComponent
{
	public int itemSize = 100;

	int mCount = -1;

	// Lays the active children in a row itemSize apart when they change and, as the scroll view moves, carries each child
	// that leaves one end of the row to the other: the endless row that NGUI's UIWrapContent keeps.
	void LateUpdate()
	{
		List<Transform> children = new List<Transform>();
		for (int i = 0; i < transform.childCount; i++)
			if (transform.GetChild(i).gameObject.activeSelf)
				children.Add(transform.GetChild(i));
		if (children.Count != mCount)
		{
			mCount = children.Count;
			for (int i = 0; i < children.Count; i++)
				children[i].localPosition = new Vector3(i * itemSize, 0f, 0f);
		}
		UIPanel panel = GetComponentInParent<UIPanel>();
		float extents = itemSize * children.Count * 0.5f, center = panel != null ? panel.localCenter.x : 0f;
		foreach (Transform t in children)
		{
			float distance = t.localPosition.x - center;
			if (distance < -extents)
				t.localPosition += new Vector3(extents * 2f, 0f, 0f);
			else if (distance > extents)
				t.localPosition -= new Vector3(extents * 2f, 0f, 0f);
		}
	}
}
