/*
 * Drifts a UI widget sideways at a fixed per-frame speed and wraps it to the opposite side of its
 * parent widget once it is fully out of view. Start reads the parent's size, sets a random scale,
 * height and alpha, then picks a random direction and speed. Update moves the widget each frame.
 * InitScaleAndPositionY re-randomises the look at every wrap and stores the scaled size that
 * Update's bounds check relies on.
 */
using UnityEngine;

public class GlowingBall : CBaseComponent {
	private int mDeltaY = 100;
	
	private Vector2 mParentSize;
	private Vector2 mScaledSize;
	private float mVelocityX;
	private UIWidget mWidget;
	
	// Use this for initialization
	void Start () {
		UIWidget mGeneratorWidget = this.GetCachedComponent<Transform>().parent.GetComponent<UIWidget>();
		mParentSize = mGeneratorWidget.localSize;
		
		mWidget = GetComponent<UIWidget>();
		
		InitScaleAndPositionY(transform.localPosition.x);
		
		if(Random.value<=0.5)
		{
			// Reads the scale InitScaleAndPositionY just set, so bigger balls move faster: scale
			// 1.0 gives 4 to 5 units per frame. The speed is fixed here and kept through every
			// wrap.
			mVelocityX = Random.Range(2f, 2.5f) * transform.localScale.x * 2; 
		}
		else
		{
			mVelocityX = Random.Range(-2.5f, -2f) * transform.localScale.x * 2;
		}
	}
	
	// Update is called once per frame
	void Update () {
		Vector3 mPos = this.GetCachedComponent<Transform>().localPosition;
		
		// The edge is half of the parent width plus the scaled ball width, so the ball has fully
		// left view before it wraps.
		if(mVelocityX > 0 && mPos.x > (mParentSize.x+mScaledSize.x)/2)
		{
			InitScaleAndPositionY(-(mParentSize.x+mScaledSize.x)/2);
		}
		else if(mVelocityX < 0 && mPos.x < -(mParentSize.x+mScaledSize.x)/2)
		{
			InitScaleAndPositionY((mParentSize.x+mScaledSize.x)/2);
		}
		else
		{
			this.GetCachedComponent<Transform>().localPosition = new Vector3(mPos.x + mVelocityX, mPos.y, 0);
		}
	}
	
	private void InitScaleAndPositionY(float x)
	{
		float r = Random.value;
		// One random value drives scale, height and alpha together: r = 0.25 gives scale 0.75, y =
		// 50 and alpha 0.425.
		float scale = 0.5f + r;
		this.GetCachedComponent<Transform>().localScale = new Vector3(scale, scale, scale);
		this.GetCachedComponent<Transform>().localPosition = new Vector3(x, mDeltaY - r * mDeltaY * 2, 0);
		
		Color mColor = mWidget.color;
		mColor.a = 0.3f + 0.5f * r;
		mWidget.color = mColor;
		
		mWidget.depth = GetComponentInParent<UIWidget>().depth;
		
		mScaledSize = new Vector2(scale*mWidget.localSize.x, scale*mWidget.localSize.y);
	}
}
