/*
 * Spawns ballCount copies of the ball prefab as children, spaced evenly from the widget's left
 * edge. For example, a width of 1000 with 10 balls gives x = -500, -400, up to 400.
 */
using UnityEngine;

public class GlowingBallGenerator : MonoBehaviour {
	public int ballCount = 10;
	public int yDelta = 100;
	public float scaleRange = 0.5f;
	
	public GameObject ball;
	private GameObject[] mBallArray;
	
	private Vector2 mSize;
	
	// Use this for initialization
	void Start ()
	{
		mBallArray = new GameObject[ballCount];
		
		UIWidget mWidget = GetComponent<UIWidget>(); 
		mSize = mWidget.localSize;
		
		float startX = - mSize.x / 2;
		float deltaX = mSize.x / ballCount;
		
		for(int i=0; i<ballCount; ++i)
		{
			GameObject mGlowingBall = NGUITools.AddChild(this.gameObject, ball);
			mBallArray[i] = mGlowingBall;
			
			mGlowingBall.transform.localPosition = new Vector3(startX + i*deltaX, 0, 0);
		}
	}
}
