/*
 * One editable cost or reward row. Initialize fixes its kind, type and starting amount and fills
 * the label and input. The input's validator admits only digits, OnValueChanged parses the typed
 * text into Value, and OnDeletePressed destroys the row.
 */
using System;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandaloneEditor
{
  public class CostRewardEntry : CBaseComponent
  {
    public UILabel TypeLabel;
    public UIInput ValueInput;
    public UIButton DeleteButton;

    public bool IsCost { get; private set; }
    public CostType CostType { get; private set; }
    public bool IsReward { get; private set; }
    public RewardType RewardType { get; private set; }
    public uint Value { get; private set; }

    private void Start()
    {
      ValueInput.onValidate = ValidateValueInput;
    }

    public void Initialize(CostType type, uint value)
    {
      IsCost = true;
      CostType = type;
      Value = value;

      TypeLabel.text = CostType.ToString();
      ValueInput.value = Value.ToString();
      gameObject.name = "cost:" + type + ":" + value;
    }

    public void Initialize(RewardType type, uint value)
    {
      IsReward = true;
      RewardType = type;
      Value = value;

      TypeLabel.text = RewardType.ToString();
      ValueInput.value = Value.ToString();
      gameObject.name = "reward:" + type + ":" + value;
    }

    /// <summary>
    /// Reads UIInput.current, the input raising the event. Text that doesn't parse as uint, such as
    /// an empty field or a number above uint.MaxValue, is logged and Value keeps its last good
    /// amount.
    /// </summary>
    public void OnValueChanged()
    {
      string text = UIInput.current.value;
      uint val = 0;
      if (uint.TryParse(text, out val))
      {
        Value = val;
      }
      else
      {
        Debug.LogWarning("Non-parsable value of " + text + " caught in OnValueChanged()");
      }
    }

    public void OnDeletePressed()
    {
      Destroy(gameObject);
    }
    
    /// <summary>
    /// Returning '\0' rejects the typed character, so signs and separators can never be entered;
    /// digits are refused once text is longer than 10 characters, and charIndex is not used.
    /// </summary>
    private char ValidateValueInput(string text, int charIndex, char addedChar)
    {
      if (!"0123456789".Contains(addedChar))
        return '\0';
      if (text.Length > 10)
        return '\0';
      return addedChar;
    }
  }
}
