// Stand-in for NGUI's Localization (texts from the CSV text asset "Localization": a "KEY" column, then a column a language) and UILocalize.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public static class Localization
{
	public delegate void OnLanguageChanged();

	public static event OnLanguageChanged languageChangedEvent;

	static readonly Dictionary<string, string[]> s_Dictionary = new Dictionary<string, string[]>();
	static string[] s_Languages;
	static int s_LanguageIndex = -1;
	static string s_Language;
	static bool s_Loaded;

	public static string language
	{
		get
		{
			if (string.IsNullOrEmpty(s_Language))
			{
				Load();
				s_Language = PlayerPrefs.GetString("Language", s_Languages != null && s_Languages.Length > 0 ? s_Languages[0] : "English");
				SelectColumn();
			}
			return s_Language;
		}
		set
		{
			if (s_Language == value)
				return;
			Load();
			s_Language = value;
			SelectColumn();
			PlayerPrefs.SetString("Language", value);
			foreach (UILocalize loc in Object.FindObjectsOfType<UILocalize>())
				loc.OnLocalize();
			if (languageChangedEvent != null)
				languageChangedEvent();
		}
	}

	static void Load()
	{
		if (s_Loaded)
			return;
		s_Loaded = true;
		TextAsset asset = Resources.Load<TextAsset>("Localization");
		if (asset != null)
			LoadCSV(asset.bytes);
	}

	static void SelectColumn()
	{
		s_LanguageIndex = s_Languages == null ? -1 : System.Array.IndexOf(s_Languages, s_Language);
	}

	public static bool LoadCSV(byte[] bytes)
	{
		if (bytes == null)
			return false;
		s_Loaded = true;
		List<List<string>> rows = ReadCSV(bytes);
		if (rows.Count == 0 || rows[0].Count < 2)
			return false;
		s_Languages = rows[0].GetRange(1, rows[0].Count - 1).ToArray();
		s_Dictionary.Clear();
		for (int i = 1; i < rows.Count; i++)
		{
			List<string> row = rows[i];
			if (row.Count > 0 && !string.IsNullOrEmpty(row[0]))
				s_Dictionary[row[0]] = row.GetRange(1, row.Count - 1).ToArray();
		}
		SelectColumn();
		return true;
	}

	public static string Get(string key)
	{
		string lang = language;
		if (key == null || !s_Dictionary.TryGetValue(key, out string[] texts) || texts.Length == 0)
			return key;
		int index = s_LanguageIndex >= 0 ? s_LanguageIndex : 0;
		string text = index < texts.Length ? texts[index] : null;
		if (string.IsNullOrEmpty(text))
			text = texts[0];
		return string.IsNullOrEmpty(text) ? key : text;
	}

	// Rows of fields; a quoted field may hold commas, newlines and doubled quotes; "\n" written out is a newline, as in NGUI.
	static List<List<string>> ReadCSV(byte[] bytes)
	{
		string text = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
		var rows = new List<List<string>>();
		var row = new List<string>();
		var field = new StringBuilder();
		bool quoted = false, any = false;
		for (int i = 0; i < text.Length; i++)
		{
			char c = text[i];
			if (quoted)
			{
				if (c != '"')
					field.Append(c);
				else if (i + 1 < text.Length && text[i + 1] == '"')
					field.Append(text[++i]);
				else
					quoted = false;
				continue;
			}
			if (c == '"')
			{
				quoted = any = true;
			}
			else if (c == ',')
			{
				row.Add(field.ToString().Replace("\\n", "\n"));
				field.Clear();
				any = true;
			}
			else if (c == '\n' || c == '\r')
			{
				if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
					i++;
				if (any || field.Length > 0)
				{
					row.Add(field.ToString().Replace("\\n", "\n"));
					rows.Add(row);
				}
				row = new List<string>();
				field.Clear();
				any = false;
			}
			else
			{
				field.Append(c);
				any = true;
			}
		}
		if (any || field.Length > 0)
		{
			row.Add(field.ToString().Replace("\\n", "\n"));
			rows.Add(row);
		}
		return rows;
	}
}

public class UILocalize : CBaseComponent
{
	public string key;

	bool mStarted;

	void OnEnable()
	{
		if (mStarted)
			OnLocalize();
	}

	void Start()
	{
		mStarted = true;
		OnLocalize();
	}

	public void OnLocalize()
	{
		UILabel label = GetComponent<UILabel>();
		if (string.IsNullOrEmpty(key) && label != null)
			key = label.text;
		if (string.IsNullOrEmpty(key) || label == null)
			return;
		string value = Localization.Get(key);
		UIInput input = label.GetComponentInParent<UIInput>();
		if (input != null && input.label == label)
			input.defaultText = value;
		else
			label.text = value;
	}
}
