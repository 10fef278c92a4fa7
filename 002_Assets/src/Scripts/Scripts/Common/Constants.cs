/*
 * Holds shared settings: resource paths, the list of supported languages, a shooter name and font
 * sizes per language, and a few physics and timeout values. The string-keyed tables use the
 * display names from SUPPORTED_LANGUAGES as keys. To read them, first map a SUPPORTEDLANG value
 * through that table, then look up the resulting name.
 */
using System.Collections.Generic;

/// <summary>
/// Declared abstract so it cannot be instantiated; every member is const or static and is used
/// through the type name.
/// </summary>
public abstract class Constants {
    /// <summary>
    /// Max amount of data that can be downloaded at one time in KB. 
    /// This value can be increased at your own risk.
    /// </summary>
    public const int MAX_DOWNLOAD_SIZE = 512;  //in kb

    /// <summary>
    /// ENGLISH is fixed at 0 and the other members count up in declaration order, so ITALIAN is 1
    /// and DOUBLEDOUBLE is 11. Reordering the members changes their integer values.
    /// </summary>
    public enum SUPPORTEDLANG {
        ENGLISH = 0,
        ITALIAN,
        FRENCH,
        GERMAN,
        SPANISH,
        JAPANESE,
        RUSSIAN,
        TURKISH,
        KOREAN,
        CHINESE,
        CHINESETAIWAN,
        DOUBLEDOUBLE,
    }

    /// <summary>
    /// Path to config file on  streaming assets folder
    /// </summary>
    public const string CONFIG_PATH = "/Cyvavel/StaticAssets/config.cfg";
    /// <summary>
    /// Folder prefixes end in a slash so an asset name can be appended directly, for example
    /// PREFAB_PATH + "X" gives "Prefabs/X". Entries without a trailing slash name a single asset.
    /// </summary>
    public const string PREFAB_PATH = "Prefabs/";
    public const string GUI_PREFAB_PATH = "Prefabs/GUI/";
    public const string GUI_PREFAB_GREYBACK = "Prefabs/GUI/GreyBack";
    public const string GUI_POPUP_PATH = "Prefabs/GUI/Popup/";
    public const string TRAINING_PREFAB_PATH = "Prefabs/Training/";
    public const string PLAYFIELD_PREFAB_PATH = "Prefabs/Playfield/";
    public const string PLAYFIELD_PREFAB_UI_PATH = "Prefabs/Playfield/UI/";
    public const string PLAYFIELD_PREFAB_FLOOR_DEFAULT = "Prefabs/Playfield/Floors/Default";
    public const string PLAYFIELD_PREFAB_DARBLE_PATH = "Prefabs/Playfield/Cyvavel/";
    public const string PLAYFIELD_PREFAB_OBSTACLE_PATH = "Prefabs/Playfield/Obstacles/";
    public const string EXPLOSION_PREFAB_PATH = "Prefabs/Playfield/Explosions/";
    public const string GUI_PATH = "Textures/GUI/";
    public const string ENDSCREEN_PATH = "Prefabs/GUI/EndGameScreens/";
    public const string OPEN_SHOOTER_PATH = "Models/OpenShooters/";
    public const string CLOSED_SHOOTER_PREFAB = "Prefabs/ClosedShooter";
    public const string MUSIC_PATH = "Audio/Music/";
    public const string SFX_PATH = "Audio/SFX/";
    public const string PLAYFIELD_ROOT = "Prefabs/Playfield/PlayfieldRoot";
    public const string IMPORTER_NAMEPLATE_PATH = "Prefabs/PlayField/UI/NamePlate";
    public const string IMPORTER_TEXTMESH_PATH = "Prefabs/PlayField/UI/TextMesh";
    public const string PACHINKO_ROOT = "Prefabs/Pachinko/PachinkoBase";
    public const string PACHINKO_LAUNCHER_PATH = "Prefabs/Pachinko/Launchers/";
    public const string PACHINKO_OBSTACLE_PATH = "Prefabs/Pachinko/Obstacles/";
    public const string PACHINKO_SCOREZONE_PATH = "Prefabs/Pachinko/Score Zones/";


    /// <summary>
    /// Gives every enum member a display name. CHINESE and CHINESETAIWAN map to ChineseSimplified
    /// and ChineseTraditional rather than to their enum spelling.
    /// </summary>
    public static readonly Dictionary<SUPPORTEDLANG, string> SUPPORTED_LANGUAGES = new Dictionary<SUPPORTEDLANG, string>() {
        {SUPPORTEDLANG.ENGLISH,"English" },
        {SUPPORTEDLANG.FRENCH,"French" },
        {SUPPORTEDLANG.GERMAN,"German" },
        {SUPPORTEDLANG.ITALIAN,"Italian" },
        {SUPPORTEDLANG.JAPANESE,"Japanese"},
        {SUPPORTEDLANG.SPANISH , "Spanish"},
        {SUPPORTEDLANG.RUSSIAN, "Russian" },
        {SUPPORTEDLANG.TURKISH , "Turkish"},
        {SUPPORTEDLANG.KOREAN, "Korean"},
        {SUPPORTEDLANG.CHINESE, "ChineseSimplified"},
        {SUPPORTEDLANG.CHINESETAIWAN, "ChineseTraditional"},
        {SUPPORTEDLANG.DOUBLEDOUBLE, "Double Double"},
	};

    /// <summary>
    /// Static field initializers run in declaration order, so SUPPORTED_LANGUAGES must stay above
    /// this table and the font tables. If it were moved below them, it would still be null when
    /// these initializers run, and type initialization would fail. Double Double reuses the English
    /// shooter.
    /// </summary>
    public static readonly Dictionary<string, string> LANGUAGE_SHOOTERS = new Dictionary<string, string>() {
        {SUPPORTED_LANGUAGES[SUPPORTEDLANG.ENGLISH], "shoot-flag-usa" } ,
        {SUPPORTED_LANGUAGES[SUPPORTEDLANG.FRENCH], "shoot-flag-fra"},
        {SUPPORTED_LANGUAGES[SUPPORTEDLANG.GERMAN],"shoot-flag-deu" },
        {SUPPORTED_LANGUAGES[SUPPORTEDLANG.ITALIAN],"shoot-flag-ita" },
        {SUPPORTED_LANGUAGES[SUPPORTEDLANG.JAPANESE],"shoot-flag-jpn" },
        {SUPPORTED_LANGUAGES[SUPPORTEDLANG.SPANISH],"shoot-flag-esp" },
        {SUPPORTED_LANGUAGES[SUPPORTEDLANG.RUSSIAN], "shoot-flag-rus"},
        {SUPPORTED_LANGUAGES[SUPPORTEDLANG.TURKISH], "shoot-flag-tur"},
        {SUPPORTED_LANGUAGES[SUPPORTEDLANG.KOREAN], "shoot-flag-kor"},
        {SUPPORTED_LANGUAGES[SUPPORTEDLANG.CHINESE], "shoot-flag-chn"},
        {SUPPORTED_LANGUAGES[SUPPORTEDLANG.CHINESETAIWAN], "shoot-flag-twn"},
        {SUPPORTED_LANGUAGES[SUPPORTEDLANG.DOUBLEDOUBLE], "shoot-flag-usa"},
    };

    /// <summary>
    /// Covers eleven of the twelve languages; Double Double has no entry, so indexing with its name
    /// throws KeyNotFoundException. Chinese, Japanese, Korean and Russian use 46 and the rest use
    /// 30.
    /// </summary>
    public static readonly Dictionary<string, int> PF_USE_SUPER_FONT_SIZE = new Dictionary<string, int>() {
        { SUPPORTED_LANGUAGES[SUPPORTEDLANG.ENGLISH], 30},
        { SUPPORTED_LANGUAGES[SUPPORTEDLANG.CHINESE], 46},
        { SUPPORTED_LANGUAGES[SUPPORTEDLANG.CHINESETAIWAN], 46},
        { SUPPORTED_LANGUAGES[SUPPORTEDLANG.FRENCH], 30},
        { SUPPORTED_LANGUAGES[SUPPORTEDLANG.GERMAN], 30},
        { SUPPORTED_LANGUAGES[SUPPORTEDLANG.ITALIAN], 30},
        { SUPPORTED_LANGUAGES[SUPPORTEDLANG.JAPANESE], 46},
        { SUPPORTED_LANGUAGES[SUPPORTEDLANG.KOREAN], 46},
        { SUPPORTED_LANGUAGES[SUPPORTEDLANG.RUSSIAN], 46},
        { SUPPORTED_LANGUAGES[SUPPORTEDLANG.SPANISH], 30},
        { SUPPORTED_LANGUAGES[SUPPORTEDLANG.TURKISH], 30},
        };

    /// <summary>
    /// Sizes range from 25 for German to 43 for Chinese, Japanese and Korean. Like the other two
    /// font tables, it has no Double Double key.
    /// </summary>
    public static readonly Dictionary<string, int> PF_FREE_FONT_SIZE = new Dictionary<string, int>() {
        { SUPPORTED_LANGUAGES[SUPPORTEDLANG.ENGLISH], 39 },
        { SUPPORTED_LANGUAGES[SUPPORTEDLANG.CHINESE], 43},
        { SUPPORTED_LANGUAGES[SUPPORTEDLANG.CHINESETAIWAN], 43},
        { SUPPORTED_LANGUAGES[SUPPORTEDLANG.FRENCH], 37},
        { SUPPORTED_LANGUAGES[SUPPORTEDLANG.GERMAN], 25},
        { SUPPORTED_LANGUAGES[SUPPORTEDLANG.ITALIAN], 39},
        { SUPPORTED_LANGUAGES[SUPPORTEDLANG.JAPANESE], 43},
        { SUPPORTED_LANGUAGES[SUPPORTEDLANG.KOREAN], 43},
        { SUPPORTED_LANGUAGES[SUPPORTEDLANG.RUSSIAN], 28},
        { SUPPORTED_LANGUAGES[SUPPORTEDLANG.SPANISH], 39},
        { SUPPORTED_LANGUAGES[SUPPORTEDLANG.TURKISH], 31},
    };

    /// <summary>
    /// Holds only two sizes: 30 for Chinese, Japanese and Korean, and 23 for every other listed
    /// language.
    /// </summary>
    public static readonly Dictionary<string, int> PF_DAILY_FONT_SIZE = new Dictionary<string, int>() {
        { SUPPORTED_LANGUAGES[SUPPORTEDLANG.ENGLISH], 23 },
        { SUPPORTED_LANGUAGES[SUPPORTEDLANG.CHINESE], 30},
        { SUPPORTED_LANGUAGES[SUPPORTEDLANG.CHINESETAIWAN], 30},
        { SUPPORTED_LANGUAGES[SUPPORTEDLANG.FRENCH], 23},
        { SUPPORTED_LANGUAGES[SUPPORTEDLANG.GERMAN], 23},
        { SUPPORTED_LANGUAGES[SUPPORTEDLANG.ITALIAN], 23},
        { SUPPORTED_LANGUAGES[SUPPORTEDLANG.JAPANESE], 30},
        { SUPPORTED_LANGUAGES[SUPPORTEDLANG.KOREAN], 30},
        { SUPPORTED_LANGUAGES[SUPPORTEDLANG.RUSSIAN], 23},
        { SUPPORTED_LANGUAGES[SUPPORTEDLANG.SPANISH], 23},
        { SUPPORTED_LANGUAGES[SUPPORTEDLANG.TURKISH], 23},
    };

    /// <summary>
    /// These are static readonly rather than const, so other assemblies read the current value at
    /// run time instead of compiling in a copy.
    /// </summary>
    public static readonly float ANGULAR_SLEEP = 1f;
    public static readonly float SLEEP = .5f;

    // After this many seconds object states are checked.
    public static readonly float TIMEOUT = 5f;
    public static readonly uint TIMEOUT_ATTEMPTS = 3;
}
