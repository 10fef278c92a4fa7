// Stand-in for NGUI's UIDragDropItem (an item the user drags, or drags a clone of) and UI2DSpriteAnimation (flips a UI2DSprite through frames).
using UnityEngine;

public class UIDragDropItem : CBaseComponent
{
	public bool cloneOnDrag;
	public bool interactable = true;

	[System.NonSerialized] protected Transform mParent;
	[System.NonSerialized] protected bool mPressed;
	[System.NonSerialized] protected bool mDragging;
	[System.NonSerialized] protected UICamera.MouseOrTouch mTouch;

	protected virtual void Update() { }

	protected virtual void OnPress(bool isPressed)
	{
		if (!interactable)
			return;
		mPressed = isPressed;
		mTouch = isPressed ? UICamera.currentTouch : null;
	}

	void OnDragStart()
	{
		if (!interactable || !enabled || mTouch != UICamera.currentTouch)
			return;
		StartDragging();
	}

	void StartDragging()
	{
		if (mDragging)
			return;
		if (!cloneOnDrag)
		{
			mDragging = true;
			OnDragDropStart();
			return;
		}
		mPressed = false;
		GameObject clone = CreateClone();
		UIDragDropItem item = clone != null ? clone.GetComponent<UIDragDropItem>() : null;
		if (item == null)
			return;
		item.cloneOnDrag = false;
		item.enabled = true;
		item.mTouch = mTouch;
		item.mPressed = true;
		item.mDragging = true;
		item.OnDragDropStart();
		if (UICamera.currentTouch == null)
			UICamera.currentTouch = mTouch;
		mTouch = null;
		UICamera.currentTouch.pressed = clone;
		UICamera.currentTouch.dragged = clone;
	}

	protected virtual GameObject CreateClone()
	{
		GameObject clone = NGUITools.AddChild(transform.parent.gameObject, gameObject);
		clone.transform.localPosition = transform.localPosition;
		clone.transform.localRotation = transform.localRotation;
		clone.transform.localScale = transform.localScale;
		return clone;
	}

	protected virtual void OnDrag(Vector2 delta)
	{
		if (!interactable || !mDragging || !enabled || mTouch != UICamera.currentTouch)
			return;
		OnDragDropMove(delta);
	}

	void OnDragEnd()
	{
		if (!interactable || !enabled || mTouch != UICamera.currentTouch || !mDragging)
			return;
		mDragging = false;
		OnDragDropRelease(UICamera.hoveredObject);
	}

	protected virtual void OnDragDropStart()
	{
		Collider col = GetComponent<Collider>();
		if (col != null)
			col.enabled = false;
		mParent = transform.parent;
		RepositionLayout();
	}

	protected virtual void OnDragDropMove(Vector2 delta) { transform.localPosition = transform.localPosition + (Vector3)delta; }

	protected virtual void OnDragDropRelease(GameObject surface)
	{
		if (cloneOnDrag)
		{
			Destroy(gameObject);
			return;
		}
		Collider col = GetComponent<Collider>();
		if (col != null)
			col.enabled = true;
		Collider2D col2D = GetComponent<Collider2D>();
		if (col2D != null)
			col2D.enabled = true;
		transform.parent = mParent;
		RepositionLayout();
	}

	void RepositionLayout()
	{
		UIGrid grid = transform.parent != null ? transform.parent.GetComponent<UIGrid>() : null;
		if (grid != null)
			grid.repositionNow = true;
		UITable table = transform.parent != null ? transform.parent.GetComponent<UITable>() : null;
		if (table != null)
			table.repositionNow = true;
	}
}

public class UI2DSpriteAnimation : CBaseComponent
{
	public int framerate = 20;
	public bool ignoreTimeScale = true;
	public bool loop = true;
	public Sprite[] frames;

	int mIndex;
	float mUpdate;

	public bool isPlaying { get { return enabled; } }

	float now { get { return ignoreTimeScale ? Time.realtimeSinceStartup : Time.time; } }

	void Start() { Play(); }

	void Update()
	{
		if (frames == null || frames.Length == 0)
			enabled = false;
		else if (framerate != 0 && mUpdate < now)
		{
			int next = framerate > 0 ? mIndex + 1 : mIndex - 1;
			if (!loop && (next < 0 || next >= frames.Length))
			{
				enabled = false;
				return;
			}
			mIndex = (next % frames.Length + frames.Length) % frames.Length;
			UpdateSprite();
		}
	}

	public void Play()
	{
		if (frames == null || frames.Length == 0)
			return;
		if (!enabled && !loop)
		{
			int next = framerate > 0 ? mIndex + 1 : mIndex - 1;
			if (next < 0 || next >= frames.Length)
				mIndex = framerate < 0 ? frames.Length - 1 : 0;
		}
		enabled = true;
		UpdateSprite();
	}

	public void ResetToBeginning()
	{
		mIndex = framerate < 0 && frames != null ? frames.Length - 1 : 0;
		UpdateSprite();
	}

	void UpdateSprite()
	{
		if (frames == null || frames.Length == 0)
			return;
		UI2DSprite sprite = GetCachedComponent<UI2DSprite>();
		if (sprite != null)
			sprite.sprite2D = frames[mIndex];
		mUpdate = now + (framerate != 0 ? Mathf.Abs(1f / framerate) : 0f);
	}
}
