using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace StandaloneEditor
{
    public partial class ShooterSelect
    {
        // "Update all from source": each listed shooter in turn as UpdateFromSource does one, sharing one file browser
        // for the files that must be picked by hand, then the index is saved once per updated shooter.
        IEnumerator coBatchUpdateShooterData(Callback onDone)
        {
            var fb = FileBrowserComponent.SpawnBrowser($"{EditorTools.CyvavelShootersPath}/shooters/");
            var failed = new List<string>();

            foreach (var entry in new List<ShooterSelectEntry>(mEntries))
            {
                ShooterData shooter = entry.Data;
                bool updated = false;
                yield return StartCoroutine(coUpdateShooterFromSource(shooter, fb, (success) => updated = success));

                if (updated)
                {
                    EditorTools.SaveToIndex("/data/shooters.json", shooter);
                }
                else
                {
                    failed.Add(shooter.ItemId);
                }
            }

            Destroy(fb._gameobject);

            Debug.Log("ShooterSelect.coBatchUpdateShooterData() --> Updated " + (mEntries.Count - failed.Count) + " of " + mEntries.Count + " shooters.");
            if (failed.Count > 0)
            {
                PopupManager.SpawnDialog(
                    "Failed to Update Files",
                    "The asset files for " + string.Join(", ", failed.ToArray()) + " failed to update.",
                    new KeyValuePair<string, Callback>("OKAY", null));
            }

            if (onDone != null)
            {
                onDone();
            }
        }
    }
}
