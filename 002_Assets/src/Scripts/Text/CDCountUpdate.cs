/*
 * Keeps a currency label animating toward the user's balance. It subscribes to the change event
 * matching Type, and each change tweens the displayed value to the new total.
 */
using UnityEngine;

[RequireComponent(typeof(UILabel))]
[RequireComponent(typeof(TweenValue))]
public class CDCountUpdate : CBaseComponent {
  public enum CountType {
    Cyvavel,
    Cubes
  };

  public CountType Type = CountType.Cyvavel;

  TweenValue m_ValueTweener;

  /// <summary>
  /// Type must not change after Awake, because OnDestroy unsubscribes by reading Type at destroy
  /// time.
  /// </summary>
  void Awake() {
    switch(Type) {
    case CountType.Cyvavel:
      User.cyvavelChangedResponseEvent += ValueChangedHandler;
      break;
    case CountType.Cubes:
      User.cubesChangedResponseEvent += ValueChangedHandler;
      break;
    }
  }

  void Start() {
    m_ValueTweener = GetComponent<TweenValue>();
    m_ValueTweener.from = m_ValueTweener.to = GetCurrencyValue();
    m_ValueTweener.ResetToBeginning();
  }

  void OnDestroy() {
    switch(Type) {
    case CountType.Cyvavel:
      User.cyvavelChangedResponseEvent -= ValueChangedHandler;
      break;
    case CountType.Cubes:
      User.cubesChangedResponseEvent -= ValueChangedHandler;
      break;
    }
  }

  /// <summary>
  /// The change amount is ignored and the total is reread from the user. Starting from the tween's
  /// current value keeps a change made mid-animation smooth. Events that arrive before Start find
  /// no tweener and are skipped, but Start reads the current total anyway.
  /// </summary>
  void ValueChangedHandler(int changeAmount) {
    if(m_ValueTweener != null) {
      m_ValueTweener.from = m_ValueTweener.value;
      m_ValueTweener.to = GetCurrencyValue();
      m_ValueTweener.ResetToBeginning();
      m_ValueTweener.PlayForward();
    }
  }

  uint GetCurrencyValue() {
    switch(Type) {
    case CountType.Cyvavel:
    default:
      return User.Me.DarbleCount;
    case CountType.Cubes:
      return User.Me.PremiumCount;
    }
  }
}
