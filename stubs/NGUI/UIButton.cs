// Stand-in for NGUI's controls (UIButton, UIToggle, UIInput, UIPopupList, UIProgressBar, UISlider, UIEventTrigger, UIEventListener, UIPlayTween): they take UICamera's messages and run their EventDelegate lists.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class UIButton : CBaseComponent
{
	public static UIButton current;

	public Color disabledColor = Color.grey;
	public bool debounce;
	public float debounceDelay = 0.5f;
	public List<EventDelegate> onClick = new List<EventDelegate>();

	Color mDefaultColor;
	bool mDefaultColorSet;
	float mNextClick;

	public Color defaultColor
	{
		get { Init(); return mDefaultColor; }
		set
		{
			Init();
			mDefaultColor = value;
			UpdateColor();
		}
	}

	public bool isEnabled
	{
		get
		{
			if (!enabled)
				return false;
			Collider col = GetComponent<Collider>();
			return col == null || col.enabled;
		}
		set
		{
			if (isEnabled == value)
				return;
			Collider col = GetComponent<Collider>();
			if (col != null)
				col.enabled = value;
			else
				enabled = value;
			UpdateColor();
		}
	}

	void Init()
	{
		if (mDefaultColorSet)
			return;
		mDefaultColorSet = true;
		UIWidget w = GetComponent<UIWidget>();
		mDefaultColor = w != null ? w.color : Color.white;
	}

	void UpdateColor()
	{
		UIWidget w = GetComponent<UIWidget>();
		if (w != null)
			w.color = isEnabled ? mDefaultColor : disabledColor;
	}

	void OnClick()
	{
		if (current != null || !isEnabled || UICamera.currentTouchID == -2 || UICamera.currentTouchID == -3)
			return;
		if (debounce)
		{
			if (Time.realtimeSinceStartup < mNextClick)
				return;
			mNextClick = Time.realtimeSinceStartup + debounceDelay;
		}
		current = this;
		EventDelegate.Execute(onClick);
		current = null;
	}
}

public class UIToggle : CBaseComponent
{
	public static UIToggle current;
	static readonly List<UIToggle> s_List = new List<UIToggle>();

	public int group;
	public UIWidget activeSprite;
	public bool startsActive;
	public bool optionCanBeNone;
	public List<EventDelegate> onChange = new List<EventDelegate>();

	bool mIsActive = true;
	bool mStarted;

	public bool value
	{
		get { return mStarted ? mIsActive : startsActive; }
		set
		{
			if (!mStarted)
				startsActive = value;
			else if (group == 0 || value || optionCanBeNone)
				Set(value, false);
		}
	}

	void OnEnable() { s_List.Add(this); }
	void OnDisable() { s_List.Remove(this); }

	void Start()
	{
		if (mStarted)
			return;
		mIsActive = !startsActive;
		mStarted = true;
		Set(startsActive, true);
	}

	void OnClick()
	{
		if (enabled && UICamera.currentTouchID != -2)
		{
			Collider col = GetComponent<Collider>();
			if (col == null || col.enabled)
				value = !value;
		}
	}

	void Set(bool state, bool instant)
	{
		if (mIsActive == state)
			return;
		if (group != 0 && state)
			foreach (UIToggle other in s_List.ToArray())
				if (other != this && other.group == group && other.mStarted)
					other.Set(false, false);
		mIsActive = state;
		if (activeSprite != null)
		{
			if (instant || !NGUITools.GetActive(this))
				activeSprite.alpha = mIsActive ? 1f : 0f;
			else
				TweenAlpha.Begin(activeSprite.gameObject, 0.15f, mIsActive ? 1f : 0f);
		}
		if (current == null)
		{
			current = this;
			EventDelegate.Execute(onChange);
			current = null;
		}
	}
}

public class UIInput : CBaseComponent
{
	public delegate char OnValidate(string text, int charIndex, char addedChar);

	public static UIInput current;
	static UIInput s_Selection;

	public UILabel label;
	public bool selectAllTextOnFocus = true;
	public OnValidate onValidate;
	public List<EventDelegate> onSubmit = new List<EventDelegate>();
	public List<EventDelegate> onChange = new List<EventDelegate>();

	[HideInInspector] [SerializeField] string mValue = "";
	string mDefaultText = "";
	bool mDoInit = true;
	int mCursor;

	public string value
	{
		get { return mValue; }
		set
		{
			Init();
			value = Validate(value);
			if (mValue == value)
				return;
			mValue = value;
			mCursor = mValue.Length;
			UpdateLabel();
			if (current == null)
			{
				current = this;
				EventDelegate.Execute(onChange);
				current = null;
			}
		}
	}

	public string defaultText
	{
		get { Init(); return mDefaultText; }
		set
		{
			Init();
			mDefaultText = value;
			UpdateLabel();
		}
	}

	bool isSelected { get { return s_Selection == this; } }
	public int cursorPosition { get { return isSelected ? mCursor : mValue.Length; } set { mCursor = Mathf.Clamp(value, 0, mValue.Length); } }

	void Init()
	{
		if (!mDoInit || label == null)
			return;
		mDoInit = false;
		mDefaultText = label.text;
	}

	void Start()
	{
		Init();
		UpdateLabel();
	}

	string Validate(string val)
	{
		if (string.IsNullOrEmpty(val))
			return "";
		if (onValidate == null)
			return val;
		var sb = new StringBuilder(val.Length);
		foreach (char ch in val)
		{
			char c = onValidate(sb.ToString(), sb.Length, ch);
			if (c != 0)
				sb.Append(c);
		}
		return sb.ToString();
	}

	void UpdateLabel()
	{
		if (label != null)
			label.text = string.IsNullOrEmpty(mValue) && !isSelected ? mDefaultText : mValue;
	}

	void OnSelect(bool isSelected)
	{
		Init();
		if (isSelected)
		{
			s_Selection = this;
			mCursor = mValue.Length;
		}
		else if (s_Selection == this)
			s_Selection = null;
		UpdateLabel();
	}

	internal void Submit()
	{
		if (!NGUITools.GetActive(this) || current != null)
			return;
		current = this;
		EventDelegate.Execute(onSubmit);
		current = null;
	}
}

public class UIPopupList : CBaseComponent
{
	public static UIPopupList current;

	public List<string> items = new List<string>();
	public List<EventDelegate> onChange = new List<EventDelegate>();

	[HideInInspector] [SerializeField] string mSelectedItem;
	bool mExecuting;

	public string value
	{
		get { return mSelectedItem; }
		set
		{
			mSelectedItem = value;
			if (mSelectedItem == null || mExecuting)
				return;
			mExecuting = true;
			UIPopupList old = current;
			current = this;
			EventDelegate.Execute(onChange);
			current = old;
			mExecuting = false;
		}
	}

	public void AddItem(string text) { items.Add(text); }
	public void Clear() { items.Clear(); }

	void Start()
	{
		if (string.IsNullOrEmpty(mSelectedItem))
		{
			if (items.Count > 0)
				value = items[0];
		}
		else
			value = mSelectedItem;
	}
}

public class UIProgressBar : CBaseComponent
{
	public static UIProgressBar current;

	public List<EventDelegate> onChange = new List<EventDelegate>();

	[HideInInspector] [SerializeField] UIWidget mFG;
	[HideInInspector] [SerializeField] float mValue = 1f;

	public UIWidget foregroundWidget { get { return mFG; } set { mFG = value; } }

	void Start()
	{
		if (current != null)
			return;
		current = this;
		EventDelegate.Execute(onChange);
		current = null;
	}

	public float value
	{
		get { return mValue; }
		set
		{
			float val = Mathf.Clamp01(value);
			if (mValue == val)
				return;
			mValue = val;
			if (current != null)
				return;
			current = this;
			EventDelegate.Execute(onChange);
			current = null;
		}
	}
}

public class UISlider : UIProgressBar { }

public class UIEventTrigger : CBaseComponent
{
	public static UIEventTrigger current;
	public static object currentValue;

	public List<EventDelegate> onPress = new List<EventDelegate>();
	public List<EventDelegate> onClick = new List<EventDelegate>();
	public List<EventDelegate> onDrag = new List<EventDelegate>();

	void OnPress(bool pressed)
	{
		if (pressed)
			Run(onPress, null);
	}

	void OnClick() { Run(onClick, null); }
	void OnDrag(Vector2 delta) { Run(onDrag, delta); }

	void Run(List<EventDelegate> list, object value)
	{
		if (current != null)
			return;
		current = this;
		currentValue = value;
		EventDelegate.Execute(list);
		currentValue = null;
		current = null;
	}
}

public class UIEventListener : CBaseComponent
{
	public delegate void BoolDelegate(GameObject go, bool state);

	public BoolDelegate onPress;

	void OnPress(bool isPressed)
	{
		if (onPress != null)
			onPress(gameObject, isPressed);
	}

	public static UIEventListener Get(GameObject go) { return go.AddMissingComponent<UIEventListener>(); }
}

public class UIPlayTween : CBaseComponent
{
	[HideInInspector] public GameObject tweenTarget; // none: this GameObject, as NGUI's inspector sets it
	public int tweenGroup;
	public bool includeChildren;

	public void Play(bool forward)
	{
		GameObject go = tweenTarget != null ? tweenTarget : gameObject;
		if (!go.activeSelf)
			go.SetActive(true);
		foreach (UITweener tw in includeChildren ? go.GetComponentsInChildren<UITweener>(true) : go.GetComponents<UITweener>())
		{
			if (tw.tweenGroup != tweenGroup)
				continue;
			tw.Play(forward);
		}
	}
}
