/*
 * Shows an untitled error body, passes autoDismiss (2 by default) to the inherited setup, plays
 * the error sound and fills the code label only for a non-empty code.
 */
using UnityEngine;

public class ErrorPopup : ToastPopup
{
  public UILabel ErrorCodeLabel;

  public void Initialize(string body, Callback onFinish = null, float autoDismiss = 2f, string errorCode = null)
  {
    Initialize(null, body, onFinish, autoDismiss);
    SoundManager.PlaySound(SoundManager.Sound.Error);

    if (!string.IsNullOrEmpty(errorCode) && ErrorCodeLabel != null)
      ErrorCodeLabel.text = errorCode;
  }
}
