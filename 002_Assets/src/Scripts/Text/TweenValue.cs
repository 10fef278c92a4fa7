using UnityEngine;

// Tweens a number from 'from' to 'to' and shows it, rounded, in the UILabel beside it
[RequireComponent(typeof(UILabel))]
public class TweenValue : UITweener {
  public float from = 0f;
  public float to = 0f;

  float m_Value;

  public float value {
    get {
      return m_Value;
    }
    set {
      m_Value = value;

      UILabel label = GetCachedComponent<UILabel>();
      if(label != null) {
        label.text = Mathf.RoundToInt(m_Value).ToString();
      }
    }
  }

  protected override void OnUpdate(float factor, bool isFinished) {
    value = from * (1f - factor) + to * factor;
  }
}
