using UnityEngine;
using System.Collections.Generic;
using System.Text;

using LogType = UnityEngine.LogType;

// The log console's text list: keeps the last paragraphs logged and shows
// those that pass the type and text filters in its label
public class LogManagerLabel : CBaseComponent
{
  public class Paragraph
  {
    public string text;
    public LogType type;
  }

  public UILabel textLabel;
  public Color TextColor = Color.white;
  public int paragraphHistory = 100;

  public bool LogsEnabled = true;
  public bool WarningsEnabled = true;
  public bool ErrorsEnabled = true;
  public bool ExceptionsEnabled = true;
  public string FilterText = string.Empty;

  private readonly List<Paragraph> m_Paragraphs = new List<Paragraph>();
  private bool m_Truncate;

  // Adds a paragraph, led by the label's color tag [RRGGBBAA], dropping the oldest past paragraphHistory
  public void Add(string text, LogType type, bool rebuild)
  {
    m_Paragraphs.Add(new Paragraph { text = "[" + TextColor.ToHexStringRGBA() + "]" + text, type = type });
    while (m_Paragraphs.Count > Mathf.Max(paragraphHistory, 1))
    {
      m_Paragraphs.RemoveAt(0);
    }

    if (rebuild)
    {
      Rebuild();
    }
  }

  public void Clear()
  {
    m_Paragraphs.Clear();
    Rebuild();
  }

  // When truncating, only the first line of each paragraph is shown (no stack traces)
  public void TruncateText(bool truncate)
  {
    m_Truncate = truncate;
  }

  public List<Paragraph> GetParagraphs()
  {
    return new List<Paragraph>(m_Paragraphs);
  }

  public void Rebuild()
  {
    if (textLabel == null)
    {
      textLabel = GetCachedComponent<UILabel>();
      if (textLabel == null)
      {
        return;
      }
    }

    StringBuilder builder = new StringBuilder();
    foreach (Paragraph paragraph in m_Paragraphs)
    {
      if (!IsShown(paragraph))
      {
        continue;
      }

      string text = paragraph.text;
      if (m_Truncate)
      {
        int lineEnd = text.IndexOf('\n');
        if (lineEnd >= 0)
        {
          text = text.Substring(0, lineEnd);
        }
      }

      if (builder.Length > 0)
      {
        builder.Append('\n');
      }
      builder.Append(text);
    }
    textLabel.text = builder.ToString();
  }

  private bool IsShown(Paragraph paragraph)
  {
    switch (paragraph.type)
    {
      case LogType.Log:
        if (!LogsEnabled) return false;
        break;

      case LogType.Warning:
        if (!WarningsEnabled) return false;
        break;

      case LogType.Error:
        if (!ErrorsEnabled) return false;
        break;

      case LogType.Exception:
      case LogType.Assert:
        if (!ExceptionsEnabled) return false;
        break;
    }

    return string.IsNullOrEmpty(FilterText) || paragraph.text.IndexOf(FilterText, System.StringComparison.OrdinalIgnoreCase) >= 0;
  }
}
