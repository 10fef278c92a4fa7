/*
 * Counts presses and fires OnTappedAmt on every TimesToTap-th press, resetting the count each
 * time. There is no time limit between taps.
 */
using UnityEngine;

public class TouchNumTimes : MonoBehaviour {

  public EventDelegate OnTappedAmt;
  public int TimesToTap = 15;

  int m_TimesTapped = 0;

  bool m_Touched = false;

  void Awake() {
  }

  private void OnPress(bool isDown) {
    if(isDown) {
      ++m_TimesTapped;
      if(m_TimesTapped >= TimesToTap) {
        m_TimesTapped = 0;
        if(OnTappedAmt != null) {
          OnTappedAmt.Execute();
        }
      }
    }
  }
}
