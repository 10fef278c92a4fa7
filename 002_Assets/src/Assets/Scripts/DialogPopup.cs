/*
 * Shows a one-button dialog with the small Arcee widget active and the large one hidden.
 * SetButton1 sets the button's label, visibility and extra width. PressButton1 runs the stored
 * callback and closes.
 */
using System.Collections.Generic;
using UnityEngine;

public class DialogPopup : ToastPopup
{
  [Space(10)]
  public UIButton Button1;
  public UILabel Label1;

  [Space(10)]
  public UIWidget SmallArcee;
  public UIWidget LargeArcee;

  protected KeyValuePair<string, Callback>? mButton1;

  protected virtual uint LargeArceeCutoff
  {
    get { return 276; }
  }

  public void Initialize(string title, string body, KeyValuePair<string, Callback> button1, Callback onFinish = null, bool canClose = false, int buttonwidthincrease = 0, int fontSize = 52)
  {
    Initialize(title, body, onFinish);
    Initialize(canClose, onFinish);
    SetCancelButton(canClose);
    SetButton1(button1, buttonwidthincrease);
    BodyLabel.fontSize = fontSize;

    SmallArcee.gameObject.SetActive(true);
    LargeArcee.gameObject.SetActive(false);
  }

  public void SetButton1(KeyValuePair<string, Callback>? button, int buttonwidthincrease)
  {
    mButton1 = button;

    if (button != null && Label1)
      Label1.text = Localization.Get(string.IsNullOrEmpty(button.Value.Key) ? Label1.GetComponent<UILocalize>().key : button.Value.Key);

    if (Button1)
    {
      Button1.gameObject.SetActive(button != null);
      Button1.transform.localScale = new Vector3(1, (button != null ? 1 : 0), 1);

      // The increase is added to the widget's current width, so each call on the same popup widens
      // the button again; two calls with 40 add 80 in total.
      UIWidget buttonWidget = Button1.GetComponent<UIWidget>();
      if(buttonWidget != null){
        buttonWidget.Update();
        buttonWidget.width += buttonwidthincrease;
      }
    }
      
  }

  public void PressButton1()
  {
    // Unlike ConfirmPopup, a missing callback is silent here.
    if (mButton1 != null)
    {
      if (mButton1.Value.Value != null)
        mButton1.Value.Value();
    }
    Close();
  }
}
