/*
 * Shows a single popup menu of named options next to a target transform. Open loads and
 * instantiates the prefab on first use and reuses that instance afterwards; Initialize rebuilds
 * one button per dictionary key, sizes the panel and places it over the target. Pressing an option
 * runs its callback and destroys the popup, while pressing back runs the close callback instead.
 * Because a destroyed Unity object tests as false, the next Open creates a fresh instance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace StandaloneEditor
{
    public class ContextMenuPopup : CBaseComponent
    {
        private static ContextMenuPopup _Instance = null;

        private const string PREFAB_PATH = "Standalone Editor/ContextMenuPopup";

        public static void Open(Dictionary<string, Callback> options, Transform target, Callback onClose = null)
        {
            // A null or empty dictionary opens nothing and leaves any open popup as it is.
            if (options == null || options.Count == 0)
            {
                return;
            }

            if (!_Instance)
            {
                ContextMenuPopup prefab = Resources.Load<ContextMenuPopup>(PREFAB_PATH);
                _Instance = Instantiate(prefab) as ContextMenuPopup;
            }
            _Instance.Initialize(options, target, onClose);
        }


        public UIWidget MainWidget;
        public UIGrid OptionGrid;
        public UIButton OptionButton;

        public int BorderSize = 10;

        private Callback mOnClose;
        /// <summary>
        /// After Initialize this holds the caller's dictionary itself, not a copy.
        /// </summary>
        private Dictionary<string, Callback> mOptions = new Dictionary<string, Callback>();
        private List<UIButton> mOptionButtons = new List<UIButton>();

        #region MonoBehaviour Functions
        void Awake()
        {
            OptionButton.gameObject.SetActive(false);
        }
        #endregion

        #region Buttons
        public void OnOptionPressed()
        {
            // The option is found by the button's label text, which Initialize sets to the key, so
            // keys must be the exact text shown; the close callback does not run on this path.
            string key = UIButton.current.GetComponentInChildren<UILabel>().text;
            if (mOptions.ContainsKey(key))
            {
                mOptions[key]();
            }
            Destroy(_gameobject);
        }

        public void OnBackPressed()
        {
            if (mOnClose != null)
            {
                mOnClose();
            }
            Destroy(_gameobject);
        }
        #endregion

        #region Public Functions
        public void Initialize(Dictionary<string, Callback> options, Transform target, Callback onClose = null)
        {
            mOnClose = onClose;
            mOptions = options;
            foreach (UIButton button in mOptionButtons)
            {
                Destroy(button.gameObject);
            }
            mOptionButtons.Clear();

            Camera parentCam = NGUITools.FindCameraForLayer(target.gameObject.layer);
            Vector2 viewPoint = parentCam.WorldToViewportPoint(target.position);

            // The pivot corner faces the screen centre: a target in the lower-left of the viewport
            // gets a bottom-left pivot, so the menu extends up and right.
            if (viewPoint.y < .5f)
            {
                if (viewPoint.x < .5f)
                {
                    MainWidget.pivot = UIWidget.Pivot.BottomLeft;
                }
                else
                {
                    MainWidget.pivot = UIWidget.Pivot.BottomRight;
                }
            }
            else
            {
                if (viewPoint.x < .5f)
                {
                    MainWidget.pivot = UIWidget.Pivot.TopLeft;
                }
                else
                {
                    MainWidget.pivot = UIWidget.Pivot.TopRight;
                }
            }

            MainWidget.width = BorderSize * 2 + OptionButton.GetComponent<UIWidget>().width;
            // Example: BorderSize 10, cellHeight 40 and three options give a height of 140.
            MainWidget.height = Mathf.RoundToInt(BorderSize * 2 + OptionGrid.cellHeight * mOptions.Count);

            NGUIMath.OverlayPosition(MainWidget.cachedTransform, target);

            List<string> keys = CollectionExtensions.ToList<string>(mOptions.Keys);
            for (int idx = 0; idx < keys.Count; idx++)
            {
                UIButton b = NGUITools.AddChild(OptionGrid.gameObject, OptionButton.gameObject).GetComponent<UIButton>();
                b.gameObject.SetActive(true);
                // The two-digit index prefix, such as "03 Delete", keeps name order equal to
                // creation order for up to 100 options.
                b.gameObject.name = idx.ToString("D2") + " " + keys[idx];

                UILabel text = b.GetComponentInChildren<UILabel>();
                text.text = keys[idx];

                EventDelegate.Set(b.onClick, OnOptionPressed);

                mOptionButtons.Add(b);
            }

            OptionGrid.Reposition();
        }
        #endregion
    }
}
