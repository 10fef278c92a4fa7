/*
 * Shows one shooter in the shooter selection list. Initialize loads the shooter's JSON definition
 * and its icon and portrait images from the data folder, then calls ApplyFilters. ApplyFilters
 * renames and shows or hides the entry using the sort, filter and search state held by the
 * ShooterSelect singleton. The button handlers pass load, delete and update-from-source requests
 * back to that same singleton. Every file path is built from EditorTools.CyvavelDataPath and
 * fields of Data, so that folder must be resolved before any of these methods run.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;

namespace StandaloneEditor
{
    public class ShooterSelectEntry : SelectEntryBase<ShooterData>
    {
        [Space(5)]
        public UIButton UpdateFromSourceButton;

        [Space(5)]
        public UITexture IconTexture;
        public UITexture PortraitTexture;



        /// <summary>
        /// Per-shooter definition file, for example ItemId "abc" gives &lt;data
        /// path&gt;/shooters/abc.json.
        /// </summary>
        string mJsonPath { get { return EditorTools.CyvavelDataPath + "/shooters/" + Data.ItemId + ".json"; } }
        string mZipPath { get { return EditorTools.CyvavelDataPath + '/' + Data.URL; } }
        /// <summary>
        /// Low variant of the zip: "_lo" is inserted four characters before the end of URL, so
        /// "shooters/abc.zip" becomes "shooters/abc_lo.zip".
        /// </summary>
        string mZipLoPath { get { return EditorTools.CyvavelDataPath + '/' + Data.URL.Insert(Data.URL.Length - 4, "_lo"); } }
        string mIconPath { get { return EditorTools.CyvavelDataPath + '/' + Data.IconURL; } }
        string mPortraitPath { get { return EditorTools.CyvavelDataPath + '/' + Data.PortraitURL; } }

        public override void Initialize(ShooterData data, bool local)
        {
            base.Initialize(data, local);

            // A missing file is only logged, so the entry still appears, built from whatever Data
            // already holds.
            if (File.Exists(mJsonPath)) {
                Data.Initialize(new JSONObject(File.ReadAllText(mJsonPath)));
            } else {
                Debug.LogError("Couldn't load Shooter JSON from " + mJsonPath);
            }

            if (File.Exists(mIconPath)) {
                // The 256x256 size is a placeholder, because LoadImage resizes the texture to the
                // decoded image's own dimensions.
                IconTexture.mainTexture = new Texture2D(256, 256, TextureFormat.RGBA32, false);
                ((Texture2D) IconTexture.mainTexture).LoadImage(File.ReadAllBytes(mIconPath));
            } else {
                Debug.LogError("Couldn't load Shooter sprite from " + mIconPath);
            }
            if (File.Exists(mPortraitPath)) {
                PortraitTexture.mainTexture = new Texture2D(256, 256, TextureFormat.RGBA32, false);
                ((Texture2D) PortraitTexture.mainTexture).LoadImage(File.ReadAllBytes(mPortraitPath));
            } else {
                Debug.LogError("Couldn't load Shooter portrait from " + mPortraitPath);
            }

            // Updating from source needs the shooters source folder, so the button stays disabled
            // until EditorTools has resolved that path.
            UpdateFromSourceButton.isEnabled = !string.IsNullOrEmpty(EditorTools.CyvavelShootersPath);

            // Applying the filters at once makes a newly created entry follow the sort, filter and
            // search that are already active.
            ApplyFilters();
        }

        /// <summary>
        /// The entry's GameObject name is set to the current sort key: ItemId for Nil and ItemId,
        /// Name for Name. The entry is visible only when both the search and the filter pass. The
        /// search is a case-sensitive substring match on ItemId or Name, and an empty search
        /// passes. For example, "opt" matches ItemId "shoot-optico-a" but "OPT" does not. The Nil
        /// filter passes every entry, and Live and Local compare against the Local flag.
        /// </summary>
        public virtual void ApplyFilters()
        {
            ShooterSelect.SortType sort = ShooterSelect.Instance.CurrentSort;
            ShooterSelect.FilterType filter = ShooterSelect.Instance.CurrentFilter;
            string search = ShooterSelect.Instance.CurrentSearch;

            switch (sort) {
            case ShooterSelect.SortType.Nil:
            case ShooterSelect.SortType.ItemId:
                _gameobject.name = Data.ItemId;
                break;
            case ShooterSelect.SortType.Name:
                _gameobject.name = Data.Name;
                break;
            }

            _gameobject.SetActive(
                (string.IsNullOrEmpty(search) || Data.ItemId.Contains(search) || Data.Name.Contains(search))
                && ((filter == ShooterSelect.FilterType.Nil)
                    || (filter == ShooterSelect.FilterType.Live && Local == false)
                    || (filter == ShooterSelect.FilterType.Local && Local == true)
                    || (filter == ShooterSelect.FilterType.Standard && !Data.Premium)
                    || (filter == ShooterSelect.FilterType.Premium && Data.Premium)
                    || (filter == ShooterSelect.FilterType.Flag && Data.IsFlag)
                    || (filter == ShooterSelect.FilterType.Face && Data.IsFace)
                )
            );
        }

        public void OnLoadPressed()
        {
            ShooterSelect.Instance.LoadShooter(this);
        }

        public void OnDeletePressed()
        {
            // Nothing happens until YES is pressed, and the NO button has a null callback.
            PopupManager.SpawnConfirm("Delete " + Data.Name + "?",
                new KeyValuePair<string, Callback>("YES", () => {
                // Each of the five files is deleted only if it exists, so a shooter with some
                // assets missing can still be removed.
                if (File.Exists(mJsonPath)) {
                        File.Delete(mJsonPath);
                }
                if (File.Exists(mZipPath)) {
                        File.Delete(mZipPath);
                }
                if (File.Exists(mZipLoPath)) {
                        File.Delete(mZipLoPath);
                }
                if (File.Exists(mIconPath)) {
                        File.Delete(mIconPath);
                }
                if (File.Exists(mPortraitPath)) {
                    File.Delete(mPortraitPath);
                }

                // Only non-local shooters have a row in the shared shooters index, so only those
                // rows are removed from it.
                if (!Local) {
                        EditorTools.RemoveFromIndex("/data/shooters.json", Data);
                }
                // The selection screen is told about the deletion last, after the files and the
                // index entry are gone.
                ShooterSelect.Instance.DeleteShooter(this);
            }), new KeyValuePair<string, Callback>("NO", null));
        }

        public void OnUpdateFromSourcePressed()
        {
            // The actual overwrite is done by ShooterSelect.UpdateFromSource, and only after the
            // user confirms.
            PopupManager.SpawnConfirm("Are you sure you want to update " + Data.Name + " from source assets? This will overwrite all current assets for " + Data.Name + " in cyvavel-data.",
                new KeyValuePair<string, Callback>("YES", () => {
                    ShooterSelect.Instance.UpdateFromSource(this);
                }),
                new KeyValuePair<string, Callback>("NO", null)
            );
        }
    }
}
