/*
 * Holds a fixed table of skill shots and fills in their reward amounts from a cached JSON file.
 * Each SkillShot entry is described by a darble count, a rival flag, a bank count and a combo
 * flag, plus an item id used to look up its reward. Load reads the file, and ReadDictionaryJSON
 * then writes each entry's DarblesRewarded from the skillshots object and sets LIVES_BONUS. After
 * that the type is marked loaded in the asset cache.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;

public class SkillShotData : ItemData {
    #region Definition
    /// <summary>
    /// One table entry. In the code here, the loader changes only DarblesRewarded after
    /// construction; every other field comes from the constructor arguments.
    /// </summary>
    public class SkillShot {
        public string DisplayName;
        public uint DarblesScored;
        public bool RivalScored;
        public string ItemID;
        public uint DarblesRewarded;
        public uint Banks;
        public bool Combo;

        public SkillShot(string displayName, uint darblesScored,
            bool rivalScored, string itemID, uint darblesRewarded,
            uint banks, bool combo)
        {
            DisplayName = displayName;
            DarblesScored = darblesScored;
            RivalScored = rivalScored;
            ItemID = itemID;
            DarblesRewarded = darblesRewarded;
            Banks = banks;
            Combo = combo;
        }

        /// <summary>
        /// Performs a deep copy of another skill shot.
        /// </summary>
        public SkillShot(SkillShot other) {
            DisplayName = other.DisplayName;
            DarblesScored = other.DarblesScored;
            RivalScored = other.RivalScored;
            ItemID = other.ItemID;
            DarblesRewarded = other.DarblesRewarded;
            Banks = other.Banks;
            Combo = other.Combo;
        }

        /// <summary>
        /// An empty entry uses empty strings rather than null for its text fields, and zero or
        /// false for the rest.
        /// </summary>
        public SkillShot() {
            DisplayName = string.Empty;
            DarblesScored = 0;
            RivalScored = false;
            ItemID = string.Empty;
            DarblesRewarded = 0;
            Banks = 0;
            Combo = false;
        }
    }
    #endregion

    /// <summary>
    /// Stays 0 until a loaded file supplies lives_bonus. A later load without that key keeps the
    /// previous value.
    /// </summary>
    public static uint LIVES_BONUS = 0;

    /// <summary>
    /// Rewards are looked up by ItemID. The bank ids and combo_shot each appear twice, once with
    /// one darble and no rival and once with no darble and a rival. Both variants therefore receive
    /// the same reward value from the file.
    /// </summary>
    public static readonly SkillShot[] SkillShots = new SkillShot[]{
        new SkillShot("Perfection", 9, true, "perfection", 0, 0, false),
        new SkillShot("Octo Kill", 8, true, "octo_kill", 0, 0, false),
        new SkillShot("Seven Deadly", 7, true, "seven_deadly", 0, 0, false),
        new SkillShot("Hexcellent Kill", 6, true, "hexcellent_kill", 0, 0, false),
        new SkillShot("Pentastic Kill", 5, true, "pentastic_kill", 0, 0, false),
        new SkillShot("Quad Kill", 4, true, "quad_kill", 0, 0, false),
        new SkillShot("Triple Threat", 3, true, "triple_threat", 0, 0, false),
        new SkillShot("Dual Threat", 2, true, "dual_threat", 0, 0, false),
        new SkillShot("Pretty Pair", 1, true, "nice_combo", 0, 0, false),
        new SkillShot("Rockin' Nines", 9, false, "rockin_nines", 0, 0, false),
        new SkillShot("Great Eight", 8, false, "great_eight", 0, 0, false),
        new SkillShot("Seven Heaven", 7, false, "seven_heaven", 0, 0, false),
        new SkillShot("Hexacool", 6, false, "hexacool", 0, 0, false),
        new SkillShot("Pentawesome", 5, false, "pentawesome", 0, 0, false),
        new SkillShot("Four Score", 4, false, "four_score", 0, 0, false),
        new SkillShot("Trio-tastic", 3, false, "trio-tastic", 0, 0, false),
        new SkillShot("Double Dip", 2, false, "double_dip", 0, 0, false),
        new SkillShot("Quad Bank", 1, false, "quad_bank", 0, 4, false),
        new SkillShot("Triple Bank", 1, false, "triple_bank", 0, 3, false),
        new SkillShot("Double Bank", 1, false, "double_bank", 0, 2, false),
        new SkillShot("Bank Shot", 1, false, "bank_shot", 0, 1, false),
        new SkillShot("Quad Bank", 0, true, "quad_bank", 0, 4, false),
        new SkillShot("Triple Bank", 0, true, "triple_bank", 0, 3, false),
        new SkillShot("Double Bank", 0, true, "double_bank", 0, 2, false),
        new SkillShot("Bank Shot", 0, true, "bank_shot", 0, 1, false),
        new SkillShot("Combo Shot", 1, false, "combo_shot", 0, 0, true),
        new SkillShot("Combo Shot", 0, true, "combo_shot", 0, 0, true),
    };

    private static readonly string DATA_FILE = "skillshots.json";

    /// <summary>
    /// If the cached file is missing, only an error is logged. The rewards stay as they were and
    /// the Loaded state is not set.
    /// </summary>
    public static void Load() {
        string dataFile = AssetCacheManager.GetDataCacheFile(DATA_FILE);
        if(File.Exists(dataFile)) {
            JSONObject dataJson = new JSONObject(File.ReadAllText(dataFile), false);
            ReadDictionaryJSON(dataJson);

            Debug.Log(dataFile + " loaded.");
            AssetCacheManager.SetState(typeof(SkillShotData), State.Loaded);
        } else {
            Debug.LogError(dataFile + " is missing!");
        }
    }

    private static void ReadDictionaryJSON(JSONObject json) {
        // A file without a skillshots object gives an empty dictionary. Every entry below then
        // logs a missing reward.
        Dictionary<string, string> dict = json.Get("skillshots", new JSONObject()).ToDictionary();

        // read score data into skillshots
        foreach(var shot in SkillShots) {
            try {
                // A missing key (KeyNotFoundException) or a non-numeric value is caught and
                // logged. That entry's reward keeps its prior value, which is 0 before the first
                // successful load.
                shot.DarblesRewarded = (uint)(int.Parse(dict[shot.ItemID]));
            } catch(System.Exception) {
                Debug.LogError("No reward data for: " + shot.ItemID);
            }
        }

        // read lives data
        if(dict.ContainsKey("lives_bonus")) {
            // Unlike the rewards, this parse has no try block. A non-numeric lives_bonus throws
            // out of Load before the Loaded state is set.
            LIVES_BONUS = uint.Parse(dict["lives_bonus"]);
        }
    }
 }
