/*
 * Runs the editor's settings window. Snapping, sensitivity, grid and current-tool values live in
 * public statics that other editor code reads. Awake loads them from PlayerPrefs, and
 * ForceUpdateWindow copies them onto the NGUI widgets. Each widget callback reads the control that
 * fired through UIToggle.current or UIProgressBar.current, then clamps and rounds the value,
 * writes it back to the control and saves it at once. Update polls number keys and four-finger
 * touches every frame to switch the active tool. Scale settings are loaded and shown only in the
 * playfield editor, and their callbacks return early in the Pachinko editor.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace StandaloneEditor
{
    /// <summary>
    /// Menu handling the settings aspect of the editor.
    /// </summary>
    public class SettingsMenu : EditorMenuBase
    {
        // Constant values for Reset and End values for Snap and Sensitivity.
        public const float MIN_POS_SNAP = 0.05f;
        public const float MAX_POS_SNAP = 1f;
        public const float MIN_ROT_SNAP = 0.5f;
        public const float MAX_ROT_SNAP = 45f;

        public const float MIN_SCL_SNAP = 0.05f;
        public const float MAX_SCL_SNAP = 1f;

        public const float MIN_POS_SENSE = 0.01f;
        public const float MAX_POS_SENSE = 0.5f;

        public const float MIN_ROT_SENSE = 0.01f;
        public const float MAX_ROT_SENSE = 0.5f;

        public const float MIN_SCL_SENSE = 0.01f;
        /// <summary>
        /// Scale sensitivity spans 0.01 to 0.05, while position and rotation sensitivity reach 0.5.
        /// </summary>
        public const float MAX_SCL_SENSE = 0.05f;

        [Space(5f)]
        [Header("- - - Settings Window - - -")]
        public UILabel ToolLabel;

        // Grid-Based items.
        [Space(10f)]
        public UIToggle GridToggle;
        public UISlider GridSizeSlider;
        public UILabel GridSizeLabel;
        public UI2DSprite GridColorSprite;

        // Selection Interaction-based items.
        [Space(30f)]
        public UIToggle SelectToggle;
        /// <summary>
        /// Its alpha is set to 1 or 0 by OnSelectToggleChanged, so the panel is visible only while
        /// its tool toggle is on; the other tool widgets follow the same pattern.
        /// </summary>
        public UIWidget SelectWidget;

        // Move Interaction-based items.
        [Space(10f)]
        public UIToggle MoveToggle;
        public UIWidget MoveWidget;

        public UIToggle MoveSnapToggle;
        public UISlider MoveSnapSlider;
        public UILabel MoveSnapLabel;

        public UISlider MoveSensitivitySlider;

        // Rotation Interaction-based items.
        [Space(10f)]
        public UIToggle RotateToggle;
        public UIWidget RotateWidget;

        public UIToggle RotateSnapToggle;
        public UISlider RotateSnapSlider;
        public UILabel RotateSnapLabel;

        public UISlider RotateSensitivitySlider;

        // Scale Interaction-based items.
        [Space(10f)]
        public UIToggle ScaleToggle;
        public UIWidget ScaleWidget;

        public UIToggle ScaleSnapToggle;
        public UISlider ScaleSnapSlider;
        public UILabel ScaleSnapLabel;

        public UISlider ScaleSensitivitySlider;

        // Singleton instance.
        public static SettingsMenu Instance { get; private set; }

        // Whether four touches were already held on the previous frame.
        private bool fourTouchHeld = false;

        #region Instance values

        // Absolute Move, Rotate and Scale values.
        public static bool PositionSnapping = false;
        public static bool RotationSnapping = false;
        /// <summary>
        /// Stays false unless Awake runs in the playfield editor, because only that editor loads
        /// the scale preferences.
        /// </summary>
        public static bool ScaleSnapping = false;

        // The value the current position is rounded to by.
        public static float PositionSnapValue = 0.01f;

        // The value the current rotation is rounded to by.
        public static float RotationSnapValue = MIN_ROT_SNAP * 2;

        // The value the current scale is rounded to by.
        public static float ScaleSnapValue = 0.01f;

        // The position sensitivity.
        public static float PositionSensitivity = 1f;

        // The rotation sensitivity.
        public static float RotationSensitivity = 1f;

        // The scale sensitivity.
        public static float ScaleSensitivity = 1f;

        // The ranges used by the instance values.
        public static readonly Range PositionSnapRange = new Range(MIN_POS_SNAP, MAX_POS_SNAP);
        /// <summary>
        /// Callbacks index these ranges with a 0–1 slider position to get a value, and Percentage
        /// turns a value back into a slider position; Awake uses each range evaluated at 0.5 as the
        /// default when no preference is stored.
        /// </summary>
        public static readonly Range RotationSnapRange = new Range(MIN_ROT_SNAP, MAX_ROT_SNAP);
        public static readonly Range ScaleSnapRange = new Range(MIN_SCL_SNAP, MAX_SCL_SNAP);

        public static readonly Range PositionSensitivityRange = new Range(MIN_POS_SENSE, MAX_POS_SENSE);
        public static readonly Range RotationSensitivityRange = new Range(MIN_ROT_SENSE, MAX_ROT_SENSE);
        public static readonly Range ScaleSensitivityRange = new Range(MIN_SCL_SENSE, MAX_SCL_SENSE);

        // The current Interaction state of the Editor.
        public static GizmoType CurrentInteraction = GizmoType.None;

        #endregion

        #region Unity Methods

        /// <summary>
        /// These statics outlive any one instance, so each Awake resets the tool to None, claims
        /// the singleton and reloads every stored preference before base.Awake runs.
        /// </summary>
        protected override void Awake()
        {
            // Default to the default/no mode version of the tools.
            CurrentInteraction = GizmoType.None;

            // Set this instance as the Singleton instance.
            Instance = this;

            // Load Player preferences.
            PositionSnapping = PlayerPrefs.GetInt("PositionSnapping", 1) != 0;
            RotationSnapping = PlayerPrefs.GetInt("RotationSnapping", 1) != 0;
            // The scale keys are read only in the playfield editor; in other editors the scale
            // statics keep their initial or previous values.
            if (EditorTools.IsPlayfieldEditor)
            {
                ScaleSnapping = PlayerPrefs.GetInt("ScaleSnapping", 1) != 0;
            }

            // Stored floats are used as read, without clamping to their range; only the slider
            // callbacks clamp.
            PositionSnapValue = PlayerPrefs.GetFloat("PositionSnapValue", (float)PositionSnapRange.Evaluate(0.5f));
            RotationSnapValue = PlayerPrefs.GetFloat("RotationSnapValue", (float)RotationSnapRange.Evaluate(0.5f));
            if (EditorTools.IsPlayfieldEditor)
            {
                ScaleSnapValue = PlayerPrefs.GetFloat("ScaleSnapValue", (float)ScaleSnapRange.Evaluate(0.5f));
            }


            PositionSensitivity = PlayerPrefs.GetFloat("PositionSensitivity", (float)PositionSensitivityRange.Evaluate(0.5f));
            RotationSensitivity = PlayerPrefs.GetFloat("RotationSensitivity", (float)RotationSensitivityRange.Evaluate(0.5f));
            if (EditorTools.IsPlayfieldEditor)
            {
                ScaleSensitivity = PlayerPrefs.GetFloat("ScaleSensitivity", (float)ScaleSensitivityRange.Evaluate(0.5f));
            }

            // The grid settings live on GridDrawer but are stored under "GridDrawer."-prefixed
            // keys; the color is kept as a hex string, with Color.white passed to Parse as the
            // fallback.
            GridDrawer.GridOverlay = PlayerPrefs.GetInt("GridDrawer.GridOverlay", 1) != 0;
            GridDrawer.GridSize = PlayerPrefs.GetFloat("GridDrawer.GridSize", (float)GridDrawer.GridSizeRange.Evaluate(0.5f));
            GridDrawer.GridColor = PlayerPrefs.GetString("GridDrawer.GridColor", "AAAAAA").Parse(Color.white);
            
            // Runs last, so base-class setup already sees the loaded values.
            base.Awake();
        }

        /// <summary>
        /// Polls the tool shortcuts every frame; there is no event for touch count or held keys.
        /// </summary>
        private void Update()
        {
            CheckInteractionChange();
        }

        #endregion

        /// <summary>
        /// The settings window has nothing to validate, so it never reports an error.
        /// </summary>
        public override bool HasError(out string error)
        {
            error = null;

            return false;
        }

        /// <summary>
        /// Applies the four-finger cycle first and then the number keys, so a held key wins when
        /// both happen in the same frame.
        /// </summary>
        private void CheckInteractionChange()
        {
            // Cycle through the interactions if there are 4 touches placed in.
            bool fourTouches = Input.touchSupported && Input.touchCount == 4;
            // Edge detection: only the first frame with exactly four touches counts. Counts of 4,
            // 4, 4, 3, 4 over five frames advance the tool twice, not four times.
            bool fourTouchesBegan = fourTouches && !fourTouchHeld;
            fourTouchHeld = fourTouches;
            if (fourTouchesBegan)
            {
                if (EditorTools.IsPlayfieldEditor)
                {
                    // The enum's integer value wraps modulo 4 here (3 becomes 0) and modulo 3 in
                    // other editors, so Scale is skipped there. This path changes only
                    // CurrentInteraction; the switch below then sets the matching toggle.
                    CurrentInteraction = (GizmoType)((((int)CurrentInteraction) + 1) % 4);
                }
                else
                {
                    CurrentInteraction = (GizmoType)((((int)CurrentInteraction) + 1) % 3);
                }
            }

            // GetKey is true on every frame the key is held, so the assignment repeats each frame.
            // The order gives 0 or backquote precedence over 1, then 2, then 3, and 3 works only
            // in the playfield editor.
            if (Input.GetKey(KeyCode.Alpha0) || Input.GetKey(KeyCode.BackQuote))
            {
                CurrentInteraction = GizmoType.None;
                Selectable.SetInteraction(CurrentInteraction);
            }
            else if (Input.GetKey(KeyCode.Alpha1))
            {
                CurrentInteraction = GizmoType.Position;
                Selectable.SetInteraction(CurrentInteraction);
            }
            else if (Input.GetKey(KeyCode.Alpha2))
            {
                CurrentInteraction = GizmoType.Rotation;
                Selectable.SetInteraction(CurrentInteraction);
            }
            else if (EditorTools.IsPlayfieldEditor && Input.GetKey(KeyCode.Alpha3))
            {
                CurrentInteraction = GizmoType.Scale;
                Selectable.SetInteraction(CurrentInteraction);
            }

            // Corresponding values on the settings menu UI.
            switch (CurrentInteraction)
            {
                // Sets the toggle for the current tool every frame, so the UI follows changes made
                // by keys and touches as well as by clicks.
                case GizmoType.None:
                    SelectToggle.value = true;
                    break;

                case GizmoType.Position:
                    MoveToggle.value = true;
                    break;

                case GizmoType.Rotation:
                    RotateToggle.value = true;
                    break;

                case GizmoType.Scale:
                    ScaleToggle.value = true;
                    break;
            }
        }

        /// <summary>
        /// Copies the statics onto the widgets without saving anything; sliders receive the range
        /// Percentage of each value, and labels receive the raw number.
        /// </summary>
        public override void ForceUpdateWindow()
        {
            // Grid Toggle & Size & Color.
            GridToggle.value = GridDrawer.GridOverlay;
            GridSizeSlider.value = GridDrawer.GridSizeRange.Percentage(GridDrawer.GridSize);
            GridSizeLabel.text = GridDrawer.GridSize.ToString();
            GridColorSprite.color = GridDrawer.GridColor;

            // Move Toggles, Snappable --> Snap, Sensitivity.
            MoveSnapToggle.value = PositionSnapping;
            MoveSnapSlider.value = PositionSnapRange.Percentage(PositionSnapValue);
            MoveSnapLabel.text = PositionSnapValue.ToString();
            MoveSensitivitySlider.value = PositionSensitivityRange.Percentage(PositionSensitivity);

            // Rotate Toggle, Snappable --> Snap, Sensitivity.
            RotateSnapToggle.value = RotationSnapping;
            RotateSnapSlider.value = RotationSnapRange.Percentage(RotationSnapValue);
            RotateSnapLabel.text = RotationSnapValue.ToString();
            RotateSensitivitySlider.value = RotationSensitivityRange.Percentage(RotationSensitivity);

            // Scale widgets are refreshed only in the playfield editor, matching Awake, which
            // loads scale values only there.
            if (EditorTools.IsPlayfieldEditor)
            {
                // Scale Toggle, Snappable --> Snap, Sensitivity.
                ScaleSnapToggle.value = ScaleSnapping;
                ScaleSnapSlider.value = ScaleSnapRange.Percentage(ScaleSnapValue);
                ScaleSnapLabel.text = ScaleSnapValue.ToString();
                ScaleSensitivitySlider.value = ScaleSensitivityRange.Percentage(ScaleSensitivity);
            }
        }

        /// <summary>
        /// Opens a closable Yes/No popup. Yes saves the level in the multifield editor and then
        /// leaves the scene; No leaves without saving. Either way the scene is popped.
        /// </summary>
        public void OnExitPressed()
        {
            PopupManager.SpawnArceeConfirm("Save local copy before exiting?",
                new KeyValuePair<string, Callback>("Yes", delegate
                {
                    // Only the multifield editor saves a local copy; in other editors, Yes and No
                    // behave the same.
                    if (EditorTools.IsMultifieldEditor)
                    {
                        MultifieldEditor.Save(LevelDataMenu.Data as MultifieldData, Exporter.ExportPlayfield(true));
                    }

                    LevelTransitionManager.Instance.PopScene();
                }),
                new KeyValuePair<string, Callback>("No", LevelTransitionManager.Instance.PopScene)).CanClose = true;
        }

        /// <summary>
        /// The callback for the select toggle being switched. If switched, set the interaction appropriately.
        /// </summary>
        public void OnSelectToggleChanged()
        {
            // Only the toggle that turns on changes the tool and label; the one turning off just
            // hides its options panel through the alpha below.
            if (UIToggle.current.value)
            {
                CurrentInteraction = GizmoType.None;
                Selectable.SetInteraction(CurrentInteraction);
                ToolLabel.text = "Selection & Dragging Tool";
            }

            SelectWidget.alpha = UIToggle.current.value ? 1f : 0f;
        }

        /// <summary>
        /// The callback for the move toggle being switched. If switched, set the interaction appropriately.
        /// </summary>
        public void OnMoveToggleChanged()
        {
            if (UIToggle.current.value)
            {
                CurrentInteraction = GizmoType.Position;
                Selectable.SetInteraction(CurrentInteraction);
                ToolLabel.text = "Movement Tool";
            }

            MoveWidget.alpha = UIToggle.current.value ? 1f : 0f;
        }

        /// <summary>
        /// The callback for the rotate toggle being switched. If switched, set the interaction appropriately.
        /// </summary>
        public void OnRotateToggleChanged()
        {
            if (UIToggle.current.value)
            {
                CurrentInteraction = GizmoType.Rotation;
                Selectable.SetInteraction(CurrentInteraction);
                ToolLabel.text = "Rotation Tool";
            }

            RotateWidget.alpha = UIToggle.current.value ? 1f : 0f;
        }

        /// <summary>
        /// The callback for the scale toggle being switched. If switched, set the interaction appropriately.
        /// </summary>
        public void OnScaleToggleChanged()
        {
            // The Pachinko editor ignores scale toggle changes entirely, including the widget
            // alpha.
            if (EditorTools.IsPachinkoEditor)
            {
                return;
            }

            if (UIToggle.current.value)
            {
                CurrentInteraction = GizmoType.Scale;
                Selectable.SetInteraction(CurrentInteraction);
                ToolLabel.text = "Scale Tool";
            }

            ScaleWidget.alpha = UIToggle.current.value ? 1f : 0f;
        }


        /// <summary>
        /// The callback for the move snapping toggle being switched.
        /// </summary>
        public void OnPositionSnapToggleChanged()
        {
            // Each toggle change is written to PlayerPrefs and saved immediately, so the next
            // Awake restores it.
            PositionSnapping = UIToggle.current.value;

            PlayerPrefs.SetInt("PositionSnapping", PositionSnapping ? 1 : 0);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// The callback for the rotate snapping toggle being switched.
        /// </summary>
        public void OnRotationSnapToggleChanged()
        {
            RotationSnapping = UIToggle.current.value;

            PlayerPrefs.SetInt("RotationSnapping", RotationSnapping ? 1 : 0);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// The callback for the scale snapping toggle being switched.
        /// </summary>
        public void OnScaleSnapToggleChanged()
        {
            if (EditorTools.IsPachinkoEditor)
            {
                return;
            }

            ScaleSnapping = UIToggle.current.value;

            PlayerPrefs.SetInt("ScaleSnapping", ScaleSnapping ? 1 : 0);
            PlayerPrefs.Save();
        }


        /// <summary>
        /// Sets the snapping value determined by the GridSnap slider.
        /// </summary>
        public void OnPositionSnapValueChanged()
        {
            // The slider position is mapped through the range, rounded with MIN_POS_SNAP as the
            // step and clamped to 0.05–1; for example, a rounded result of 0 is raised to 0.05.
            PositionSnapValue = Mathf.Clamp((float)((PositionSnapRange[UIProgressBar.current.value]).Round(MIN_POS_SNAP)),
                MIN_POS_SNAP, MAX_POS_SNAP);

            // Writes the final value back to the slider, so the knob sits exactly at the stored
            // value and label, slider and preference agree.
            UIProgressBar.current.value = PositionSnapRange.Percentage(PositionSnapValue);
            MoveSnapLabel.text = PositionSnapValue.ToString();

            PlayerPrefs.SetFloat("PositionSnapValue", PositionSnapValue);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Sets the snapping value determined by the RotationSnap slider.
        /// </summary>
        public void OnRotationSnapValueChanged()
        {
            // Same steps as position: rounding uses a 0.5 step, and the result is clamped to
            // 0.5–45 degrees.
            RotationSnapValue = Mathf.Clamp((float)((RotationSnapRange[UIProgressBar.current.value]).Round(MIN_ROT_SNAP)),
                MIN_ROT_SNAP, MAX_ROT_SNAP);

            UIProgressBar.current.value = RotationSnapRange.Percentage(RotationSnapValue);
            RotateSnapLabel.text = RotationSnapValue.ToString();

            PlayerPrefs.SetFloat("RotationSnapValue", RotationSnapValue);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Sets the snapping value determined by the ScaleSnap slider.
        /// </summary>
        public void OnScaleSnapValueChanged()
        {
            if (EditorTools.IsPachinkoEditor)
            {
                return;
            }

            // Scale snap uses a 0.05 step and the 0.05–1 bounds, and is skipped entirely in the
            // Pachinko editor.
            ScaleSnapValue = Mathf.Clamp((float)((ScaleSnapRange[UIProgressBar.current.value]).Round(MIN_SCL_SNAP)),
                MIN_SCL_SNAP, MAX_SCL_SNAP);

            UIProgressBar.current.value = ScaleSnapRange.Percentage(ScaleSnapValue);
            ScaleSnapLabel.text = ScaleSnapValue.ToString();

            PlayerPrefs.SetFloat("ScaleSnapValue", ScaleSnapValue);
            PlayerPrefs.Save();
        }


        /// <summary>
        /// Sets the sensitivity value determined by the MoveSensitivity slider.
        /// </summary>
        public void OnMoveSensitivityChanged()
        {
            // Sensitivities are only clamped, not rounded, so any slider position inside the range
            // is kept as is.
            PositionSensitivity = Mathf.Clamp((float)(PositionSensitivityRange[UIProgressBar.current.value]), 
                MIN_POS_SENSE, MAX_POS_SENSE);

            UIProgressBar.current.value = PositionSensitivityRange.Percentage(PositionSensitivity);

            PlayerPrefs.SetFloat("PositionSensitivity", PositionSensitivity);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Sets the sensitivity value determined by the RotateSensitivity slider.
        /// </summary>
        public void OnRotateSensitivityChanged()
        {
            RotationSensitivity = Mathf.Clamp((float)(RotationSensitivityRange[UIProgressBar.current.value]),
                MIN_ROT_SENSE, MAX_ROT_SENSE);

            UIProgressBar.current.value = RotationSensitivityRange.Percentage(RotationSensitivity);

            PlayerPrefs.SetFloat("RotationSensitivity", RotationSensitivity);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Sets the sensitivity value determined by the ScaleSensitivity slider.
        /// </summary>
        public void OnScaleSensitivityChanged()
        {
            if (EditorTools.IsPachinkoEditor)
            {
                return;
            }

            ScaleSensitivity = Mathf.Clamp((float)(ScaleSensitivityRange[UIProgressBar.current.value]), 
                MIN_SCL_SENSE, MAX_SCL_SENSE);

            UIProgressBar.current.value = ScaleSensitivityRange.Percentage(ScaleSensitivity);

            PlayerPrefs.SetFloat("ScaleSensitivity", ScaleSensitivity);
            PlayerPrefs.Save();
        }

        public void OnGridToggleChanged()
        {
            GridDrawer.GridOverlay = UIToggle.current.value;

            PlayerPrefs.SetInt("GridDrawer.GridOverlay", GridDrawer.GridOverlay ? 1 : 0);
            PlayerPrefs.Save();
        }

        public void OnGridSizeValueChanged()
        {
            // The grid size is rounded with a 0.05 step and clamped to the fixed bounds 0.1–1, not
            // to the bounds of GridSizeRange.
            GridDrawer.GridSize = Mathf.Clamp((float)(GridDrawer.GridSizeRange[UIProgressBar.current.value]).Round(0.05f),
                0.1f, 1f);

            UIProgressBar.current.value = GridDrawer.GridSizeRange.Percentage(GridDrawer.GridSize);
            GridSizeLabel.text = GridDrawer.GridSize.ToString();

            PlayerPrefs.SetFloat("GridDrawer.GridSize", GridDrawer.GridSize);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Each color the picker reports is applied to GridDrawer and the swatch at once as a live
        /// preview; the final argument to SpawnPicker is passed as true.
        /// </summary>
        public void OnGridColorPressed()
        {
            ColorPicker.SpawnPicker(GridDrawer.GridColor, colorChange => 
            {
                GridDrawer.GridColor = colorChange;
                GridColorSprite.color = colorChange;
            }, colorSubmit =>
            {
                // The current GridDrawer color, which holds the last preview, is stored as an RGB
                // hex string only when the submit callback gets a non-null value; otherwise
                // nothing is stored, but the previewed color stays applied.
                if (colorSubmit != null)
                {
                    PlayerPrefs.SetString("GridDrawer.GridColor", GridDrawer.GridColor.ToHexStringRGB());
                }
            }, true);
        }
    }
}
