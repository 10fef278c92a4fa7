/*
 * Fires OnHoldRelease when a press is released after being held at least TimeToHold seconds;
 * shorter holds do nothing.
 */
using UnityEngine;

public class TimeTouchHold : MonoBehaviour {
  public EventDelegate OnHoldRelease;

  public float TimeToHold = 10f;

  private float m_TimeHeld = 0f;

  private void OnPress (bool isDown) {
    if(isDown) {
      // Stores the moment the hold becomes long enough, not the time held so far.
      m_TimeHeld = Time.time + TimeToHold;
    } else {
      if(Time.time >= m_TimeHeld) {
        if(OnHoldRelease != null) {
          OnHoldRelease.Execute();
        }
      }
    }
  }
}
