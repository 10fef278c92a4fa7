/*
 * Keeps one static complexity total that every caller shares. AddComplexity and RemoveComplexity
 * adjust it from a JSON "complexity" field, Awake zeroes it, and vSlowUpdate shows it on the bar
 * and label.
 */
using System;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandaloneEditor
{
  public class ComplexityBar : CBaseComponent
  {
    public const float MAX_COMPLEXITY = 100f;

    public UIProgressBar Bar;
    public UILabel Label;

    public static float CurrentComplexity { get; private set; }

    public static void AddComplexity(JSONObject json)
    {
      if (json != null)
      {
        CurrentComplexity += json.Get("complexity", 0f);
      }
    }

    public static void RemoveComplexity(JSONObject json)
    {
      if (json != null)
      {
        // The total is floored at zero, so removing more than was added leaves 0.
        CurrentComplexity = Mathf.Max(CurrentComplexity - json.Get("complexity", 0f), 0f);
      }
    }

    private void Awake()
    {
      CurrentComplexity = 0f;
    }

    private void Start()
    {
      StartCoroutine(coUpdate(5f));
    }

    protected override void vSlowUpdate()
    {
      // The bar shows a fraction of MAX_COMPLEXITY: 150 gives 1.5, turns the bar red and shows
      // 150.00% under P2 formatting.
      Bar.value = CurrentComplexity / MAX_COMPLEXITY;
      Bar.foregroundWidget.color = CurrentComplexity > MAX_COMPLEXITY ? Color.red : Color.white;
      Label.text = (CurrentComplexity / MAX_COMPLEXITY).ToString("P2");
    }
  }
}
