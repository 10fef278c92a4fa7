/*
 * Runs the editor's start screen: it clears the transition history, shows the bundle version,
 * enables both navigation buttons and initializes the LogManager. It then asks EditorTools for the
 * data repo path and, once that is given, for the shooters repo path. Update keeps both path
 * labels current every frame, and the two navigation methods set EditorTools.PlayfieldEditorType
 * before loading their scene.
 */
using System.Collections.Generic;
using UnityEngine;

namespace StandaloneEditor
{
    public class Splash : CBaseComponent
    {
        public UILabel CyvavelDataLabel;
        public UILabel CyvavelShootersLabel;
        public UILabel VersionLabel;

        [Space(10f)] public UIButton MultiButton;
        public UIButton ShooterEditorButton;

        // Use this for initialization
        private void Start()
        {
            Singleton<LevelTransitionManager>.Instance.ClearHistory();

            VersionLabel.text = "v" + CVersion.GetBundleVersion();

            SetButtons(true);

            LogManager.Initialize();

            // Declared as null first so the lambda can refer to itself. An empty data path offers
            // YES, which runs the whole request again, or NO, which quits. A missing shooters path
            // only shows a notice, since that repo is needed just for updating shooter assets from
            // source.
            Callback getDataPathFailed = null;
            getDataPathFailed = () =>
            {
                EditorTools.GetCyvavelDataPath(
                    (dataPath) =>
                    {
                        if (string.IsNullOrEmpty(dataPath))
                        {
                            PopupManager.SpawnConfirm(
                                "Failed to get cyvavel-data repo.  Try again?",
                                new KeyValuePair<string, Callback>("YES", getDataPathFailed),
                                new KeyValuePair<string, Callback>("NO", Application.Quit));
                        }
                        else
                        {
                            EditorTools.GetCyvavelShootersPath(
                                (shooterPath) =>
                                {
                                    if (string.IsNullOrEmpty(shooterPath))
                                    {
                                        PopupManager.SpawnDialog("Failed to get cyvavel-shooters repo.", "The cyvavel-shooters repo is required in order to update shooter assets from source through the Shooter Editor.",
                                            new KeyValuePair<string, Callback>("OKAY", null));
                                    }
                                }, false);
                        }
                    }, false);
            };

            getDataPathFailed();
        }

        private void Update()
        {
            // The labels are rewritten every frame so they pick up paths set later by the
            // callbacks started in Start.
            CyvavelDataLabel.text = "cyvavel-data: " + EditorTools.CyvavelDataPath;
            CyvavelShootersLabel.text = "cyvavel-shooters: " + EditorTools.CyvavelShootersPath;

            if(EditorTools.LogManagerToggled())
            {
                Singleton<LogManager>.Instance.ManagerEnabled = !Singleton<LogManager>.Instance.ManagerEnabled;
            }
        }

        public void ToMultiSelect()
        {
            // MultiSelect gets MultifieldData as the playfield editor type, while ToShooterEditor
            // sets it back to null.
            EditorTools.PlayfieldEditorType = typeof(MultifieldData);
            Singleton<LevelTransitionManager>.Instance.LoadScene("MultiSelect");
        }

        public void ToShooterEditor()
        {
            EditorTools.PlayfieldEditorType = null;
            Singleton<LevelTransitionManager>.Instance.LoadScene("ShooterSelect");
        }

        private void SetButtons(bool isEnabled)
        {
            MultiButton.isEnabled = isEnabled;
            ShooterEditorButton.isEnabled = isEnabled;
        }
    }
}
