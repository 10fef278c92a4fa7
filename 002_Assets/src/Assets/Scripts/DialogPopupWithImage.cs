/*
 * Adds a sprite image to the one-button dialog, leaves the base button width and font size at
 * their defaults, and overrides LargeArceeCutoff to 184.
 */
using System.Collections.Generic;
using UnityEngine;

public class DialogPopupWithImage : DialogPopup
{
  [Space(10)]
  public UI2DSprite ImageSprite;

  protected override uint LargeArceeCutoff
  {
    get { return 184; }
  }

  public void Initialize(string header, string body, Sprite image, KeyValuePair<string, Callback> button1, Callback onFinish = null, bool canClose = false)
  {
    Initialize(header, body, button1, onFinish, canClose);
    SetImage(image);
  }

  public void SetImage(Sprite image)
  {
    ImageSprite.sprite2D = image;
  }
}
