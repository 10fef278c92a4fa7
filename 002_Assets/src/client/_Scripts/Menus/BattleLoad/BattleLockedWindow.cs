/*
 * Fades the locked-battle window in on Open and out on Close by playing one alpha tween forward or
 * in reverse.
 */
using UnityEngine;

public class BattleLockedWindow : MonoBehaviour 
{
	public TweenAlpha AlphaTween;
	public UILabel MissionLabel;
	
	private bool m_MissionLevelInit = false;
	
	
	public void Open() {
		AlphaTween.PlayForward();
	}
	
	public void Close() {
		AlphaTween.PlayReverse();
	}
	
	void Awake() {
		if (!m_MissionLevelInit) {
			m_MissionLevelInit = true;
		}
	}
}
