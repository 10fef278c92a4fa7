/*
 * Marks one loading-ball animation as ended and asks its LoadingBall to check whether all of them
 * have ended.
 */
using UnityEngine;

public class TransitionAnimItem : MonoBehaviour 
{
	[HideInInspector] public bool hasEnded;
	public LoadingBall handler;
	
	public void AnimationEnd()
	{
		hasEnded = true;
		handler.AnimationDone();
	}

}
