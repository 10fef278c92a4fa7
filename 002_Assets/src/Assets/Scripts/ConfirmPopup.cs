/*
 * Shows a title, a body and up to two labelled action buttons, each tied to an optional callback.
 * Initialize runs the inherited setup overloads, wires both buttons through SetButton1 and
 * SetButton2, and can swap their sprites. A press runs that button's callback, sets ButtonPressed
 * and closes the popup.
 */
using System.Collections.Generic;
using UnityEngine;

public class ConfirmPopup : ToastPopup
{
  [Space(10)]
  public UIButton Button1;
  public UILabel Label1;

  [Space(10)]
  public UIButton Button2;
  public UILabel Label2;

  public bool ButtonPressed { get; protected set;}

  protected KeyValuePair<string, Callback>? mButton1;
  protected KeyValuePair<string, Callback>? mButton2;

  public void Initialize(string title, string body, 
    KeyValuePair<string, Callback> button1, 
    KeyValuePair<string, Callback> button2, 
    Callback onFinish = null, 
    bool canClose = false, bool swapButtons = false)
  {
    Initialize(title, body, onFinish);
    Initialize(canClose, onFinish);
    SetCancelButton(canClose);
    SetButton1(button1);
    SetButton2(button2);

    // Only the background sprites trade places; labels and callbacks stay with their buttons. If
    // either button lacks a UI2DSprite, a warning is logged and nothing is swapped.
    if (swapButtons)
    {
      UI2DSprite sprite1 = Button1.GetComponent<UI2DSprite>();
      UI2DSprite sprite2 = Button2.GetComponent<UI2DSprite>();
      if (sprite1 == null || sprite2 == null)
      {
        Debug.LogWarning("Cannot swap buttons because one doesn't have a UI2DSprite component!\n" +
          "If you're using the ArceeAltMessageConfirmPopup, Button2 is just a label");
        return;
      }

      var tmp = sprite1.sprite2D;
      sprite1.sprite2D = sprite2.sprite2D;
      sprite2.sprite2D = tmp;
    }
  }

  public void SetButton1(KeyValuePair<string, Callback>? button)
  {
    mButton1 = button;

    if (button != null && Label1)
      Label1.text = Localization.Get(string.IsNullOrEmpty(button.Value.Key) ? Label1.GetComponent<UILocalize>().key : button.Value.Key);

    if (Button1)
    {
      // EventDelegate.Set replaces earlier click handlers, so calling SetButton1 again does not
      // stack presses.
      EventDelegate.Set(Button1.onClick, PressButton1);
      Button1.gameObject.SetActive(button != null);
      // A null button is both deactivated and scaled to zero height, so it stays collapsed even if
      // it is reactivated.
      Button1.transform.localScale = new Vector3(1, (button != null ? 1 : 0), 1);
    }
  }

  public void SetButton2(KeyValuePair<string, Callback>? button)
  {
    mButton2 = button;

    if (button != null && Label2)
      Label2.text = Localization.Get(string.IsNullOrEmpty(button.Value.Key) ? Label2.GetComponent<UILocalize>().key : button.Value.Key);

    if (Button2)
    {
      EventDelegate.Set(Button2.onClick, PressButton2);
      Button2.gameObject.SetActive(button != null);
      Button2.transform.localScale = new Vector3(1, (button != null ? 1 : 0), 1);
    }
  }

  public void PressButton1()
  {
    // The callback runs before Close; a missing callback only logs a warning, and the popup still
    // closes.
    if (mButton1 != null && mButton1.Value.Value != null)
      mButton1.Value.Value();
    else
      Debug.LogWarning("Callback for Button1 was null.");

    ButtonPressed = true;
    Close();
  }

  public void PressButton2()
  {
    if (mButton2 != null && mButton2.Value.Value != null)
      mButton2.Value.Value();
    else
      Debug.LogWarning("Callback for Button2 was null.");

    ButtonPressed = true;
    Close();
  }
}
