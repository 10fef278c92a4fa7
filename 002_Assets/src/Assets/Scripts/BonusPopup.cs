/*
 * Shows a reward popup with one optional action button, a cube or Cyvavel reward icon, an optional
 * Facebook bonus label and a reward effect. Initialize runs the inherited setup overloads, then
 * SetButton1, then picks the icons and schedules the effect. PressButton1 later runs the stored
 * callback, marks ButtonPressed and closes.
 */
using System.Collections.Generic;
using UnityEngine;

public class BonusPopup : ToastPopup
{
  [Space(10)]
  public UIButton Button1;
  public UILabel Label1;

  [Space(10)]
  public GameObject CyvavelIcon;
  public GameObject CubePrize;
  public GameObject Cube2Icon;
  public GameObject Cube5Icon;
  public GameObject RewardVFX;
  public UILabel FacebookBonusLabel;

  public bool ButtonPressed { get; protected set;}

  /// <summary>
  /// Null when SetButton1 was given null; the button object is then hidden and PressButton1 only
  /// marks the press and closes.
  /// </summary>
  protected KeyValuePair<string, Callback>? mButton1;

  public void Initialize(string title, string body, uint rewardAmount, 
    KeyValuePair<string, Callback> button1, 
    Callback onFinish = null, 
    bool canClose = false,
    bool cubeReward = false,
    bool facebookBonus = false)
  {
    Initialize(title, body, onFinish);
    Initialize(canClose, onFinish);
    SetCancelButton(canClose);
    SetButton1(button1);

    if (cubeReward)
    {
      CubePrize.SetActive(true);
      // Amounts up to 2 get the 2-cube icon and anything larger gets the 5-cube icon, e.g. 1 shows
      // Cube2Icon and 3 shows Cube5Icon.
      if (rewardAmount <= 2)
        Cube2Icon.SetActive(true);
      else
        Cube5Icon.SetActive(true);
    }
    else {
      CyvavelIcon.SetActive(true);
    }
    if (facebookBonus)
    {
      FacebookBonusLabel.gameObject.SetActive(true);
    }
    else
    {
      FacebookBonusLabel.gameObject.SetActive(false);
    }
    // The effect waits for the first entry tweener to finish; with no tweeners it is switched on
    // at once.
    if(EntryTweeners != null && EntryTweeners.Length >0)
      EntryTweeners[0].AddOnFinished(
        delegate {
          if(RewardVFX != null){
            RewardVFX.SetActive(true);
          }else{
            Debug.LogWarning("RewardVFX is null!");
          }
        }
      );
    else
    {
      RewardVFX.SetActive(true);
    }
  }

  public void SetButton1(KeyValuePair<string, Callback>? button)
  {
    mButton1 = button;

    if (button != null && Label1)
      Label1.text = Localization.Get(string.IsNullOrEmpty(button.Value.Key) ? Label1.GetComponent<UILocalize>().key : button.Value.Key);

    if (Button1)
      Button1.gameObject.SetActive(button != null);
  }

  public void PressButton1()
  {
    if (mButton1 != null)
    {
      if (mButton1.Value.Value != null)
        mButton1.Value.Value();
    }
    ButtonPressed = true;
    Close();

  }
}
