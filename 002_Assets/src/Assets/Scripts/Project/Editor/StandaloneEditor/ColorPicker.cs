using UnityEngine;

namespace StandaloneEditor
{
    // The editors' colour popup: a slider a channel and a sample; each change goes to onChange, then Submit hands the
    // colour and Cancel null to onSubmit, and the popup closes.
    public class ColorPicker : CBaseComponent
    {
        private const string PREFAB_PATH = "Standalone Editor/ColorPicker";

        public static ColorPicker SpawnPicker(Color color, Callback<Color> onChange, Callback<Color?> onSubmit, bool hideAlpha)
        {
            ColorPicker prefab = Resources.Load<ColorPicker>(PREFAB_PATH);
            ColorPicker picker = Instantiate(prefab) as ColorPicker;
            picker.Initialize(color, onChange, onSubmit, hideAlpha);
            return picker;
        }

        public UIWidget Background;
        public UIWidget Sample;
        public UISlider RedSlider;
        public UISlider GreenSlider;
        public UISlider BlueSlider;
        public UISlider AlphaSlider;
        public UIButton SubmitButton;
        public UIButton CancelButton;

        private Color mColor;
        private bool mHideAlpha;
        private bool mInitializing;
        private Callback<Color> mOnChange;
        private Callback<Color?> mOnSubmit;

        void Awake()
        {
            EventDelegate.Set(RedSlider.onChange, OnSliderChanged);
            EventDelegate.Set(GreenSlider.onChange, OnSliderChanged);
            EventDelegate.Set(BlueSlider.onChange, OnSliderChanged);
            EventDelegate.Set(AlphaSlider.onChange, OnSliderChanged);
            EventDelegate.Set(SubmitButton.onClick, OnSubmitPressed);
            EventDelegate.Set(CancelButton.onClick, OnCancelPressed);
        }

        public void Initialize(Color color, Callback<Color> onChange, Callback<Color?> onSubmit, bool hideAlpha)
        {
            mColor = color;
            mHideAlpha = hideAlpha;
            mOnChange = onChange;
            mOnSubmit = onSubmit;

            // Setting a slider notifies its onChange: not a change by the user.
            mInitializing = true;
            RedSlider.value = color.r;
            GreenSlider.value = color.g;
            BlueSlider.value = color.b;
            AlphaSlider.value = color.a;
            mInitializing = false;

            AlphaSlider.gameObject.SetActive(!hideAlpha);
            Sample.color = mColor;
        }

        public void OnSliderChanged()
        {
            if (mInitializing)
            {
                return;
            }

            mColor = new Color(RedSlider.value, GreenSlider.value, BlueSlider.value, mHideAlpha ? mColor.a : AlphaSlider.value);
            Sample.color = mColor;
            if (mOnChange != null)
            {
                mOnChange(mColor);
            }
        }

        public void OnSubmitPressed()
        {
            Close(mColor);
        }

        public void OnCancelPressed()
        {
            Close(null);
        }

        private void Close(Color? result)
        {
            Debug.Log("ColorPicker.Close() --> " + (result.HasValue ? "Submitted " + result.Value : "Cancelled"));
            if (mOnSubmit != null)
            {
                mOnSubmit(result);
            }
            Destroy(_gameobject);
        }
    }
}
