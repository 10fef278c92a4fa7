/*
 * Shows whether the current layout is valid, using EditorTools.CheckHasErrors on the periodic slow
 * update to swap between two sprites. Clicking it either shows the first error in a dialog or
 * exports the playfield. After the export, the user is asked to confirm, and the data store is
 * filled and the playtest scene is loaded.
 */
using UnityEngine;
using System.Collections.Generic;

namespace StandaloneEditor
{
    public class ValidateButton : CBaseComponent
    {
        public UI2DSprite ValidSprite;
        public UI2DSprite InvalidSprite;

        void Start()
        {
            StartCoroutine(coUpdate(4));
        }

        /// <summary>
        /// This runs the full error check on every slow update, so the indicator follows edits
        /// without a click.
        /// </summary>
        protected override void vSlowUpdate()
        {
            string err;
            bool valid = !EditorTools.CheckHasErrors(out err);


            ValidSprite.alpha = valid ? 1 : 0;
            InvalidSprite.alpha = valid ? 0 : 1;
        }

        void OnClick()
        {
            string err;
            if (!EditorTools.CheckHasErrors(out err)) {
                ShowMultifieldConfirm();
            } else {
                PopupManager.SpawnDialog(
                    "Board Error",
                    "The current layout has the following error:\n"
                    + err,
                    new KeyValuePair<string, Callback>("Okay", null)
                );
            }
        }


        void ShowMultifieldConfirm()
        {
            // The export can still return null after the error check passes, so a null result is
            // handled as a separate error.
            JSONObject player = Exporter.ExportPlayfield();
            if (player == null) {
                PopupManager.SpawnError("There are errors in the current field, please fix them before continuing.");
            } else {
                Debug.Log("Exported multifield: " + player);

                DataStore.Add("levelLoad", player);
                PopupManager.SpawnConfirm(
                    "Are you ready to playtest this field layout?",
                    new KeyValuePair<string, Callback>("Yes", () => {
                        // The playtest scene reads the game mode, the exported layout and a fixed
                        // test shooter from DataStore, so these values must be set before
                        // LoadScene.
                        DataStore.Add("gamemode", GameManager.GameMode.BOT);
                        DataStore.Add("levelLoad", player);
                        DataStore.Add("testShooter", "shoot-optico-a");
                        Singleton<LevelTransitionManager>.Instance.LoadScene("PlayfieldPlaytest");
                    }),
                    new KeyValuePair<string, Callback>("No", null)
                );
            }
        }
    }
}
