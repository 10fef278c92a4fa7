// Stand-in for NGUI's widgets (UIRect, UIWidget, UIBasicSprite, UILabel, UI2DSprite, UITexture, UIPanel, UIRoot, UIStretch): they hold their values and draw nothing.
using System;
using UnityEngine;

public abstract class UIRect : CBaseComponent
{
	[Serializable]
	public class AnchorPoint
	{
		public Transform target;
		public float relative;
		public int absolute;

		public AnchorPoint() { }
		public AnchorPoint(float relative) { this.relative = relative; }

		public void Set(float relative, float absolute)
		{
			this.relative = relative;
			this.absolute = Mathf.FloorToInt(absolute + 0.5f);
		}

		public void Set(Transform target, float relative, float absolute)
		{
			this.target = target;
			Set(relative, absolute);
		}
	}

	public enum AnchorUpdate { OnEnable, OnUpdate }

	public AnchorPoint leftAnchor = new AnchorPoint(0f);
	public AnchorPoint rightAnchor = new AnchorPoint(1f);
	public AnchorPoint bottomAnchor = new AnchorPoint(0f);
	public AnchorPoint topAnchor = new AnchorPoint(1f);
	public AnchorUpdate updateAnchors = AnchorUpdate.OnUpdate;

	public GameObject cachedGameObject { get { return _gameobject; } }
	public Transform cachedTransform { get { return GetCachedComponent<Transform>(); } }

	public abstract float alpha { get; set; }

	public void SetAnchor(GameObject go, int left, int bottom, int right, int top)
	{
		Transform t = go != null ? go.transform : null;
		leftAnchor.Set(t, 0f, left);
		rightAnchor.Set(t, 1f, right);
		bottomAnchor.Set(t, 0f, bottom);
		topAnchor.Set(t, 1f, top);
	}

	public void ResetAndUpdateAnchors() { }

	public void Update() { }
}

public class UIWidget : UIRect
{
	public enum Pivot { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }

	public enum AspectRatioSource { Free, BasedOnWidth, BasedOnHeight }

	[HideInInspector] [SerializeField] protected Color mColor = Color.white;
	[HideInInspector] [SerializeField] protected Pivot mPivot = Pivot.Center;
	[HideInInspector] [SerializeField] protected int mWidth = 100;
	[HideInInspector] [SerializeField] protected int mHeight = 100;
	[HideInInspector] [SerializeField] protected int mDepth;
	public AspectRatioSource keepAspectRatio = AspectRatioSource.Free;

	public Color color { get { return mColor; } set { mColor = value; } }
	public override float alpha { get { return mColor.a; } set { mColor.a = value; } }
	public Pivot pivot { get { return mPivot; } set { mPivot = value; } }
	public int depth { get { return mDepth; } set { mDepth = value; } }
	public int width { get { return mWidth; } set { mWidth = Mathf.Max(value, 2); } }
	public int height { get { return mHeight; } set { mHeight = Mathf.Max(value, 2); } }
	public Vector2 localSize { get { return new Vector2(mWidth, mHeight); } }

	public void SetDimensions(int w, int h)
	{
		width = w;
		height = h;
	}

	// The widget's rectangle in its own local space, placed by its pivot.
	internal Rect localRect
	{
		get
		{
			Vector2 po = NGUIMath.GetPivotOffset(mPivot);
			return new Rect(-po.x * mWidth, -po.y * mHeight, mWidth, mHeight);
		}
	}
}

public abstract class UIBasicSprite : UIWidget
{
	public enum Flip { Nothing, Horizontally, Vertically, Both }

	[HideInInspector] [SerializeField] protected Flip mFlip = Flip.Nothing;
	[HideInInspector] [SerializeField] protected float mFillAmount = 1f;

	public Flip flip { get { return mFlip; } set { mFlip = value; } }
	public float fillAmount { get { return mFillAmount; } set { mFillAmount = Mathf.Clamp01(value); } }
}

public class UILabel : UIWidget
{
	[HideInInspector] [SerializeField] protected string mText = "";
	[HideInInspector] [SerializeField] protected int mFontSize = 16;
	[HideInInspector] [SerializeField] protected FontStyle mFontStyle;
	[HideInInspector] [SerializeField] protected Color mEffectColor = Color.black;
	[HideInInspector] [SerializeField] protected bool mApplyGradient;
	[HideInInspector] [SerializeField] protected Color mGradientTop = Color.white;
	[HideInInspector] [SerializeField] protected Color mGradientBottom = new Color(0.7f, 0.7f, 0.7f);
	[HideInInspector] [SerializeField] protected int mMaxWidth;

	public string text { get { return mText; } set { mText = value ?? ""; } }
	public int fontSize { get { return mFontSize; } set { mFontSize = Mathf.Clamp(value, 0, 256); } }
	public FontStyle fontStyle { get { return mFontStyle; } set { mFontStyle = value; } }
	public Color effectColor { get { return mEffectColor; } set { mEffectColor = value; } }
	public bool applyGradient { get { return mApplyGradient; } set { mApplyGradient = value; } }
	public Color gradientTop { get { return mGradientTop; } set { mGradientTop = value; } }
	public Color gradientBottom { get { return mGradientBottom; } set { mGradientBottom = value; } }
	public int maxWidth { get { return mMaxWidth; } set { mMaxWidth = Mathf.Max(value, 0); } }
}

public class UI2DSprite : UIBasicSprite
{
	[HideInInspector] [SerializeField] Sprite mSprite;
	[HideInInspector] [SerializeField] Texture mTexture;

	public Sprite sprite2D { get { return mSprite; } set { mSprite = value; } }
	public Texture mainTexture { get { return mSprite != null ? mSprite.texture : mTexture; } set { mTexture = value; mSprite = null; } }
}

public class UITexture : UIBasicSprite
{
	[HideInInspector] [SerializeField] Texture mTexture;
	[HideInInspector] [SerializeField] Rect mRect = new Rect(0f, 0f, 1f, 1f);

	public Texture mainTexture { get { return mTexture; } set { mTexture = value; } }
	public Rect uvRect { get { return mRect; } set { mRect = value; } }
}

public class UIPanel : UIRect
{
	[HideInInspector] [SerializeField] float mAlpha = 1f;
	[HideInInspector] [SerializeField] Vector4 mClipRange;
	[HideInInspector] [SerializeField] Vector2 mClipOffset;

	public override float alpha { get { return mAlpha; } set { mAlpha = Mathf.Clamp01(value); } }
	public Vector2 clipOffset { get { return mClipOffset; } set { mClipOffset = value; } }
	public float width { get { return mClipRange.z > 0f ? mClipRange.z : Screen.width; } }
	public float height { get { return mClipRange.w > 0f ? mClipRange.w : Screen.height; } }
	internal Vector3 localCenter { get { return new Vector3(mClipRange.x + mClipOffset.x, mClipRange.y + mClipOffset.y, 0f); } }
}

public class UIRoot : CBaseComponent { }

public class UIStretch : CBaseComponent
{
	public GameObject container;
	public Vector2 relativeSize = new Vector2(1f, 1f);
}
