/*
 * Holds the catalogue of shooter items and loads each shooter's art on demand. Load reads a cached
 * JSON list into the static Shooters list, creating or re-initializing entries by itemId, and
 * ApplyOverrideJSON patches name, cost and premium on a matching entry. The per-instance getters
 * for icon and portrait textures, body and invisible materials, and frame colours each check a
 * static cache keyed by ItemId first. On a miss they read files under the versioned cache folder
 * or DataPath, and fall back to a network download. The material and colour getters recover
 * through ConfirmAssets, which goes into DownloadAssets. DownloadAssets queues concurrent callers
 * so that one archive download and extraction serves all of them, and it sets DataPath before
 * notifying each caller.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections.Generic;

public class ShooterData : PurchasableItemData
{
    /// <summary>
    /// Model category read from "modelType"; Initialize falls back to Nil (-1) when the field is
    /// absent.
    /// </summary>
    public enum ShooterType
    {
        Humanoid,
        Animal,
        Droid,
        Nil = -1
    }

    /// <summary>
    /// Every loaded shooter, in the order each id was first met in the data file. ReadListJSON
    /// appends new ids and updates existing ones in place, and all id lookups use a linear
    /// FindIndex over this list.
    /// </summary>
    public static readonly List<ShooterData> Shooters = new List<ShooterData>( );
    
    /// <summary>
    /// Icon textures keyed by ItemId and shared by all instances, so a texture loaded or downloaded
    /// once is handed to later callers without disk or network access. The values are Texture2D;
    /// GetClosedSprite wraps them in a new Sprite on each call.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> ms_ClosedSprites;
    /// <summary>
    /// Portrait textures (PORTRAIT_FILE) keyed by ItemId, filled and read the same way as the icon
    /// cache.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> ms_OpenedSprites;

    /// <summary>
    /// Body materials built from closed-mat.json, keyed by ItemId; ClearMaterials can trim this
    /// cache down to a single entry.
    /// </summary>
    private static readonly Dictionary<string, Material> ms_ClosedMaterials;
    /// <summary>
    /// Body materials built from opened-mat.json, keyed by ItemId.
    /// </summary>
    private static readonly Dictionary<string, Material> ms_OpenedMaterials;
    /// <summary>
    /// Materials built by GetInvisibleMaterial from the opened material file with an invisible
    /// shader, keyed by ItemId.
    /// </summary>
    private static readonly Dictionary<string, Material> ms_InvisibleMaterials;

    /// <summary>
    /// Frame colours read from the opened material file, or DEFAULT_FRAME_COLOR when the file has
    /// none. Neither ClearShooterList nor ClearMaterials empties this cache, so a colour stays
    /// cached once read.
    /// </summary>
    private static readonly Dictionary<string, Color> ms_FrameColors;

    /// <summary>
    /// Name of the shooter list file; Load resolves it to a full path through
    /// AssetCacheManager.GetDataCacheFile.
    /// </summary>
    private static readonly string DATA_FILE = "shooters.json";

    /// <summary>
    /// File names inside an extracted shooter archive or a versioned cache folder; the getters join
    /// them to a folder path with '/'.
    /// </summary>
    public const string ICON_FILE = "sprite.png";
    public const string PORTRAIT_FILE = "sprite_open.png";

    /// <summary>
    /// The closed and opened material files also gate cache reuse: DownloadAssets keeps a cached
    /// version folder only when both files exist in it.
    /// </summary>
    public const string CLOSED_MATERIAL_FILE = "closed-mat.json";
    /// <summary>
    /// These texture names match what SetupMaterialFromJSON builds from its prefix, for example
    /// "closed" + "_texture.jpg"; renaming one side alone breaks material loading.
    /// </summary>
    public const string CLOSED_DIFFUSE_FILE = "closed_texture.jpg";
    public const string CLOSED_HEIGHT_FILE = "closed_height.jpg";
    public const string CLOSED_EMISSION_FILE = "closed_emission.jpg";
    
    public const string OPENED_MATERIAL_FILE = "opened-mat.json";
    public const string OPENED_DIFFUSE_FILE = "opened_texture.jpg";
    public const string OPENED_HEIGHT_FILE = "opened_height.jpg";
    public const string OPENED_EMISSION_FILE = "opened_emission.jpg";

    /// <summary>
    /// Resources path of the cubemap assigned to _RefractTex on shaders that expose that property,
    /// such as the crystal shader.
    /// </summary>
    public const string CRYSTAL_CUBEMAP_PATH = "Models/CrystalCubeMap";

    public static readonly Color DEFAULT_FRAME_COLOR = new Color32( 20, 20, 20, 255 );
    /// <summary>
    /// Stat floors. The display values count from 1 at these numbers, and Initialize uses them as
    /// defaults for a missing mass or maxSpeed.
    /// </summary>
    public const int MASS_DISPLAY_MIN = 5;
    public const int SPEED_DISPLAY_MIN = 15;
    
    /// <summary>
    /// Tunable shader values for one material. They are read from and written to the material JSON
    /// files, using the shader property names as keys.
    /// </summary>
    public class MaterialData
    {
        public Color SpecularColor = Color.grey;
        public Color EmissionColor = Color.white;
        public float Shininess = 0.800f;
        public float Height = 1f;
        public float ReflectionStrength = 1f;
        public float LightStrength = 1f;
        public float EmissionStrength = 1.5f;

        /// <summary>
        /// A null argument is replaced by an empty object, so each Get below returns the default
        /// shown. The field initializers above are always overwritten by this constructor.
        /// </summary>
        public MaterialData( JSONObject json = null )
        {
            if ( json == null )
            {
                json = JSONObject.obj;
            }

            SpecularColor = json.Get( "_SpecColor", JSONObject.obj ).ReadColor( );
            EmissionColor = json.Get( "_IllumColor", JSONObject.obj ).ReadColor( );
            Shininess = json.Get( "_Shininess", 0.800f );
            Height = json.Get( "_HeightScale", 1.0f );
            ReflectionStrength = json.Get( "_ReflectionStrength", 1.0f );
            LightStrength = json.Get( "_LightStrength", 1.0f );
            EmissionStrength = json.Get( "_EmissionStrength", 1.5f );
        }

        /// <summary>
        /// The colours, Shininess and Height are always written. The three strengths are written
        /// only when they differ from their defaults (1, 1 and 1.5). Reading such JSON back through
        /// the constructor restores those defaults, so the round trip keeps the values.
        /// </summary>
        public JSONObject ToJSON( )
        {
            JSONObject json = JSONObject.obj;
            
            json.AddField( "_SpecColor", SpecularColor.ToHexStringRGB( ) );
            json.AddField( "_IllumColor", EmissionColor.ToHexStringRGB( ) );
            json.AddField( "_Shininess", Shininess );
            json.AddField( "_HeightScale", Height );

            // Mathf.Approximately tolerates float noise, so a value such as 1.0000001 counts as
            // the default and is left out.
            if ( !Mathf.Approximately( ReflectionStrength, 1.0f ) )
            {
                json.AddField( "_ReflectionStrength", ReflectionStrength );
            }

            if ( !Mathf.Approximately( LightStrength, 1.0f ) )
            {
                json.AddField( "_LightStrength", LightStrength );
            }

            if ( !Mathf.Approximately( EmissionStrength, 1.5f ) )
            {
                json.AddField( "_EmissionStrength", EmissionStrength );
            }

            return json;
        }

        public override string ToString()
        {
            return this.ToJSON( ).ToString( true );
        }
    }

    /// <summary>
    /// Relative archive path. DownloadAssets prefixes BaseAssetURL because the path doesn't start
    /// with "http": ItemId "abc" gives BaseAssetURL + "/shooters/abc.zip", and on medium or low
    /// asset quality "_lo" is inserted before ".zip".
    /// </summary>
    public string URL
    {
        get { return "shooters/" + ItemId + ".zip"; }
    }

    public string ModelName { get; set; }
    public ShooterType ModelType { get; set; }
    
    public float Mass { get; set; }
    public float MaxSpeed { get; set; }
    public uint ChargesAvailable { get; set; }
    public int SpecialIndex { get; set; }
    /// <summary>
    /// Face and flag variants are recognised only by these substrings in ModelName. ModelName must
    /// be non-null when these are read; Initialize sets it to an empty string when the field is
    /// missing.
    /// </summary>
    public bool IsFace
    {
        get { return ModelName.Contains( "-face-" ); }
    }
    public bool IsFlag
    {
        get { return ModelName.Contains( "-flag-" ); }
    }
    public bool IsCrystal { get; set; }

    public bool IconLoaded { get; protected set; }
    public uint Stars { get; set; }

    /// <summary>
    /// Icon and portrait paths relative to BaseAssetURL; GetClosedTexture and GetOpenedTexture turn
    /// them into full URLs.
    /// </summary>
    public string IconURL
    {
        get { return "shooters/" + ItemId + ".png"; }
    }
    public string PortraitURL
    {
        get { return "shooters/" + ItemId + "_open.png"; }
    }

    /// <summary>
    /// The display value counts from 1 at MASS_DISPLAY_MIN. Mass 7 gives (7-5)+1 = 3. Mass 7.6
    /// gives 3.6, which the uint cast truncates to 3. A mass below 4 gives a negative number, which
    /// Max clamps to 0 before the cast so it can't wrap.
    /// </summary>
    public uint GetMassDisplayVal
    {
        get { return (uint) Mathf.Max( (Mass - MASS_DISPLAY_MIN) + 1, 0 ); }
    }
    /// <summary>
    /// Same scheme with SPEED_DISPLAY_MIN of 15: MaxSpeed 20 gives 6, and any speed of 14 or below
    /// gives 0.
    /// </summary>
    public uint GetSpeedDisplayVal
    {
        get { return (uint) Mathf.Max( (MaxSpeed - SPEED_DISPLAY_MIN) + 1, 0 ); }
    }

    /// <summary>
    /// Any index outside the special list, negative or too large, falls back to entry 0. The list
    /// must therefore hold at least one entry.
    /// </summary>
    public Special.SpecialInfo GetSpecial
    {
        get
        {
            if ( SpecialIndex < 0 || Special.SpecialList.Count <= SpecialIndex )
            {
                return Special.SpecialList[0];
            }
            return Special.SpecialList[SpecialIndex];
        }
    }
    
    /// <summary>
    /// Creates the static caches once, before any static member of the class is used.
    /// </summary>
    static ShooterData( )
    {
        ms_ClosedSprites = new Dictionary<string, Texture2D>( );
        ms_OpenedSprites = new Dictionary<string, Texture2D>( );

        ms_ClosedMaterials = new Dictionary<string, Material>( );
        ms_OpenedMaterials = new Dictionary<string, Material>( );
        ms_InvisibleMaterials = new Dictionary<string, Material>( );

        ms_FrameColors = new Dictionary<string, Color>( );
    }

    /// <summary>
    /// Sizes of the static caches. They count cached ItemIds, not ShooterData instances.
    /// </summary>
    public static int OpenedSpritesLoaded
    {
        get { return ms_OpenedSprites.Count; }
    }
    public static int ClosedMaterialsLoaded
    {
        get { return ms_ClosedMaterials.Count; }
    }
    public static int OpenedMaterialsLoaded
    {
        get { return ms_OpenedMaterials.Count; }
    }

    /// <summary>
    /// Drops every shooter and the sprite and material caches. It then marks the type as
    /// pre-loading in AssetCacheManager; a following successful Load sets it back to Loaded.
    /// </summary>
    public static void ClearShooterList( )
    {
        Shooters.Clear( );

        ms_ClosedSprites.Clear( );
        ms_OpenedSprites.Clear( );

        ms_ClosedMaterials.Clear( );
        ms_OpenedMaterials.Clear( );
        ms_InvisibleMaterials.Clear( );

        AssetCacheManager.SetState( typeof(ShooterData), State.PreLoading );
    }

    /// <summary>
    /// With no id, every material cache is emptied. With an id, each of the three caches is reduced
    /// to that id's entry if it had one. For example, a closed cache holding a, b and c with id "b"
    /// keeps only b, while id "z" empties it. Sprite and frame-colour caches are untouched.
    /// </summary>
    public static void ClearMaterials( string id = null)
    {
        if ( string.IsNullOrEmpty(id) )
        {
            ms_ClosedMaterials.Clear();
            ms_OpenedMaterials.Clear();
            ms_InvisibleMaterials.Clear();
        }
        else
        {
            if ( ms_ClosedMaterials.ContainsKey( id ) )
            {
                // The entry is read out before Clear so it can be put back on its own.
                Material closedMat = ms_ClosedMaterials[id];
                ms_ClosedMaterials.Clear( );
                ms_ClosedMaterials.Add(id, closedMat);
            }
            else
            {
                ms_ClosedMaterials.Clear();
            }

            if (ms_OpenedMaterials.ContainsKey(id))
            {
                Material openMat = ms_OpenedMaterials[id];
                ms_OpenedMaterials.Clear();
                ms_OpenedMaterials.Add(id, openMat);
            }
            else
            {
                ms_OpenedMaterials.Clear();
            }

            if (ms_InvisibleMaterials.ContainsKey(id))
            {
                Material invisMat = ms_InvisibleMaterials[id];
                ms_InvisibleMaterials.Clear();
                ms_InvisibleMaterials.Add(id, invisMat);
            }
            else
            {
                ms_InvisibleMaterials.Clear();
            }
        }
    }

    /// <summary>
    /// Reads the list from the data cache. When the file is missing, only an error is logged and
    /// the AssetCacheManager state is left unchanged.
    /// </summary>
    public static void Load( )
    {
        string dataPath = AssetCacheManager.GetDataCacheFile(DATA_FILE);
        
        if ( File.Exists( dataPath ) )
        {
            JSONObject json = new JSONObject( File.ReadAllText( dataPath ) );
            ReadListJSON(json);

            Debug.Log( dataPath + " loaded." );
            
            AssetCacheManager.SetState( typeof(ShooterData), State.Loaded );
        }
        else
        {
            Debug.LogError( dataPath + " is missing!" );
        }
    }

    /// <summary>
    /// Expects an object with a "shooters" array. A missing array becomes an empty one, so nothing
    /// is read and Shooters is left as it was.
    /// </summary>
    private static void ReadListJSON( JSONObject listJson )
    {
        listJson = listJson.Get( "shooters", new JSONObject( JSONObject.Type.ARRAY ) );

        foreach ( JSONObject json in listJson.list )
        {
            string itemId = json.Get( "itemId", string.Empty );
            // Entries without an itemId are skipped, because every lookup and cache in this class
            // keys on it.
            if ( string.IsNullOrEmpty( itemId ) )
            {
                continue;
            }

            int index = GetIndexFromID( itemId );

            // A new id is appended. A known id is re-initialized in place, so existing references
            // to that ShooterData see the new values. A duplicate id later in the same file
            // overwrites the values from the earlier entry.
            if ( index < 0 )
            {
                ShooterData item = new ShooterData();
                item.Initialize(json);
                Shooters.Add( item );
            }
            else
            {
                Shooters[ index ].Initialize( json );
            }
        }
    }

    /// <summary>
    /// Returns a separate ShooterData built from the listed entry's JSON, so setting properties on
    /// the result leaves the Shooters entry unchanged. Returns null when the id is unknown.
    /// </summary>
    public static ShooterData GetShooterFromID( string itemId )
    {
        int shooterIndex = GetIndexFromID( itemId );

        if ( shooterIndex == -1 )
        {
            return null;
        }

        ShooterData result = new ShooterData();
        result.Initialize( Shooters[ shooterIndex ].ToJSON() );
        return result;
    }
    
    public static int GetIndexFromID( string itemId )
    {
        // Linear search that returns -1 when the id is absent and the first match when ids repeat.
        return Shooters.FindIndex( levelData => levelData.ItemId == itemId );
    }

    /// <summary>
    /// Groups shooters by mass rounded to the nearest integer. Each distinct rounded mass is one
    /// tier, lowest first, and the method returns the ItemIds in the requested tier. An empty
    /// Shooters list returns an empty list.
    /// </summary>
    public static List<string> GetShootersInTier( uint tier )
    {
        if ( Shooters.Count == 0 )
        {
            return new List<string>( );
        }

        Dictionary<int, List<string>> tierMap = new Dictionary<int, List<string>>( );
        foreach ( ShooterData shooter in Shooters )
        {
            // Example: masses 5.0, 5.4, 6.6 and 9.0 round to 5, 5, 7 and 9, which gives three
            // tiers keyed 5, 7 and 9.
            int massTier = Mathf.RoundToInt(shooter.Mass);
            if ( !tierMap.ContainsKey( massTier ) )
            {
                tierMap.Add( massTier, new List<string>() );
            }
            tierMap[massTier].Add( shooter.ItemId );
        }

        // Create a list of tier numbers (s values)
        List<int> MassTierValues = new List<int>( tierMap.Keys );
        // Sorting ascending makes tier 0 the lightest group, whatever order the dictionary keys
        // came out in.
        MassTierValues.Sort();

        // Get the range of tier values
        tier = (uint)Mathf.Clamp( tier, 0, MassTierValues.Count - 1 );

        // Tiers past the end are clamped to the last one. With keys [5, 7, 9], tier 1 returns the
        // ids of mass 7 and tier 10 returns the ids of mass 9. Ids within a tier keep their order
        // in Shooters.
        return tierMap[MassTierValues[(int)tier]];
    }

    /// <summary>
    /// Patches the listed shooter whose ItemId matches. Returns false when the JSON is null, is a
    /// JSON null, lacks itemId, or matches no shooter. Returns true as soon as a match is found,
    /// even if none of the three fields changed anything.
    /// </summary>
    public static bool ApplyOverrideJSON( JSONObject overrideJson )
    {   
        if ( overrideJson == null || overrideJson.IsNull || !overrideJson.HasField( "itemId" ) )
        {
            return false;
        }

        string itemId = overrideJson.Get( "itemId", string.Empty );

        for ( int i = 0; i < Shooters.Count; i++ )
        {
            if ( itemId != Shooters[i].ItemId )
            {
                continue;
            }

            // An empty or missing name keeps the existing Name.
            if ( !string.IsNullOrEmpty(overrideJson.Get("name", string.Empty)) )
            {
                Shooters[i].Name = overrideJson.Get( "name", string.Empty );
            }

            // Cost is first read as a signed number, so a missing field (default -1) or a negative
            // value leaves Cost alone. Zero passes the check and is applied.
            if ( overrideJson.Get( "cost", -1 ) >= 0 )
            {
                Shooters[i].Cost = overrideJson.Get( "cost", (uint)0 );
            }

            // HasField is used because false is both a valid value and the default; only the
            // field's presence distinguishes an explicit false.
            if ( overrideJson.HasField( "premium" ) )
            {
                Shooters[i].Premium = overrideJson.Get( "premium", false );
            }

            // At this point, we're not going to allow overriding Tags or Priority for Shooters
            // We can do that in the future, but for now we don't have a clear understanding of the use case

            return true;
        }

        return false;
    }

    /// <summary>
    /// Adds the shooter fields to the base item JSON under the same keys Initialize reads, which
    /// lets GetShooterFromID copy an entry by a round trip. ChargesAvailable goes out under
    /// "chargeRequired", and ModelType is written as its enum name.
    /// </summary>
    public override JSONObject ToJSON( )
    {
        JSONObject json = base.ToJSON( );
        
        json.AddField( "modelName", ModelName );
        json.AddField( "mass", Mass );
        json.AddField( "chargeRequired", ChargesAvailable );
        json.AddField( "modelType", ModelType.ToString( ) );
        json.AddField( "special", SpecialIndex );
        json.AddField( "maxSpeed", MaxSpeed );
        json.AddField( "stars", Stars );
        json.AddField( "crystal", IsCrystal );

        return json;
    }

    /// <summary>
    /// Base fields are set first with no callback, so initFinished is invoked at most once, and
    /// only from this method.
    /// </summary>
    public override void Initialize(JSONObject json, Callback initFinished = null)
    {
        base.Initialize( json, null );

        ModelName = json.Get( "modelName", string.Empty );
        // Missing stats default to the display minimums, so a shooter without them shows display
        // values of 1 for mass and speed.
        Mass = json.Get( "mass", (float)MASS_DISPLAY_MIN );
        ChargesAvailable = json.Get( "chargeRequired", (uint)4 );
        ModelType = json.GetEnum<ShooterType>( "modelType", ShooterType.Nil );
        SpecialIndex = json.Get( "special", 0 );
        MaxSpeed = json.Get( "maxSpeed", (float)SPEED_DISPLAY_MIN );

        Stars = json.Get( "stars", (uint)0 );
        IsCrystal = json.Get( "crystal", false );

        // Only indexes past the end are reset here. Negative indexes stay as they are, and
        // GetSpecial maps them to entry 0.
        if ( SpecialIndex >= Special.SpecialList.Count )
        {
            SpecialIndex = 0;
        }
        
        // A DataPath whose folder no longer exists is cleared. The asset getters then take their
        // ConfirmAssets path instead of reading files from a missing folder.
        if ( !string.IsNullOrEmpty( DataPath ) && !Directory.Exists( DataPath ) )
        {
            DataPath = string.Empty;
        }

        // Marks the shooter as ready, because the icon and portrait are fetched on demand through
        // GetClosedTexture and GetOpenedTexture.
        IconLoaded = true;

        // A shooter flagged "priority" that isn't fully initialized has its asset archive fetched
        // first. initFinished runs once that download reports, whether or not it succeeded.
        if ( !FullyInitialized && json.Get( "priority", false ) )
        {
            ConfirmAssets(result => 
            {
                if ( initFinished != null )
                {
                    initFinished(  );
                }
            });
        }
        else if ( initFinished != null )
        {
            initFinished(  );
        }
    }

    /// <summary>
    /// Sort key with two-digit parts for typical stats. Ascending text order puts higher Stars
    /// first, then more charges, higher mass, higher speed, and finally Name. Example: Stars 3,
    /// ChargesAvailable 4, Mass 7, MaxSpeed 20 and Name "X" give "96_95_92_79_X". Text order
    /// matches numeric order only while each part keeps the same number of digits.
    /// </summary>
    public string DefaultSortingName
    {
        get
        {
            return  (99-Stars) + "_" +
                    (99-ChargesAvailable) + "_" +
                    (99f-Mass) + "_" +
                    (99f-MaxSpeed) + "_" +
                    Name;
        }
    }

    /// <summary>
    /// Reverse of the default key. The same shooter gives "13_14_17_30_X", so an ascending sort
    /// puts lower values first; the +10 keeps single-digit stats at two digits.
    /// </summary>
    public string InverseSortingName
    {
        get
        {
            return  (10 + Stars) + "_" +
                    (10 + ChargesAvailable) + "_" +
                    (10f + Mass) + "_" +
                    (10f + MaxSpeed) + "_" +
                    Name;
        }
    }

    /// <summary>
    /// Public entry to the shared download queue in DownloadAssets. Passing force discards every
    /// cached version first.
    /// </summary>
    public void ConfirmAssets( Callback<bool> success = null, Callback<float> progress = null, bool force = false )
    {
        DownloadAssets( success, progress, force );
    }

    #region ItemImage Methods
    
    // ===============================================================================================
    // Sprites and Materials
    // ===============================================================================================

    public void GetClosedSprite( Callback<Sprite> callback )
    {
        // Wraps the icon texture in a new Sprite covering the whole texture on every call. A null
        // texture yields a null sprite, and the callback may be null.
        GetClosedTexture(delegate(Texture2D texture)
        {
            Sprite result = null;
            
            if ( texture )
            {
                result = Sprite.Create(texture, 
                                       new Rect(0, 0, texture.width, texture.height),
                                       new Vector2(texture.width / 2f, texture.height / 2f));
                // Names the sprite after ICON_FILE without its extension.
                result.name = ICON_FILE.Split('.')[0];
            }

            if ( callback != null )
            {
                callback( result );
            }
        });
    }

    /// <summary>
    /// Resolves the icon in order: memory cache, then the file in this version's cache folder, then
    /// a download from IconURL, then the full asset archive. The callback may be null, and each
    /// path reports once, with null on failure.
    /// </summary>
    public void GetClosedTexture( Callback<Texture2D> callback )
    {
        if ( string.IsNullOrEmpty(ItemId) )
        {
            Debug.LogWarning("Tried to GetClosedTexture for for a shooter with no ItemId!");

            if ( callback != null )
            {
                callback(null);
            }
            return;
        }

        // A cached null entry counts as missing, so the lookup continues.
        if ( ms_ClosedSprites.ContainsKey( ItemId ) &&
             ms_ClosedSprites[ItemId] != null )
        {
            if ( callback != null )
            {
                callback( ms_ClosedSprites[ ItemId ] );
            }
            return;
        }

        // The icon is stored in the folder for the current VersionId, so a shooter with a new
        // version looks for and saves its icon in a new folder.
        string versionedPath = AssetCacheManager.GetCachePath(typeof(ShooterData), ItemId, VersionId);
        string imagePath = versionedPath + '/' + ICON_FILE;
        if ( File.Exists( imagePath ) )
        {
            Texture2D loadedTexture = GetTexture(imagePath);

            if ( loadedTexture != null )
            {
                ms_ClosedSprites.AddOrInsert( ItemId, loadedTexture );

                if ( callback != null )
                {
                    callback( ms_ClosedSprites[ ItemId ] );
                }
                return;
            }
            else
            {
                // An unreadable file is deleted, and the download below writes a fresh copy to the
                // same path.
                File.Delete( imagePath );
            }
        }

        if ( !string.IsNullOrEmpty(IconURL) )
        {
            string iconUrl;

            if ( IconURL.StartsWith("/") || !IconURL.Contains("http://") && !IconURL.Contains("https://") )
            {
                iconUrl = (IconURL.StartsWith("/")) ? AssetCacheManager.BaseAssetURL + IconURL :
                                                      AssetCacheManager.BaseAssetURL + '/' + IconURL;
            }
            else
            {
                iconUrl = IconURL;
            }

            Debug.Log( "Attempting to download Closed Texture for " + ItemId + " from:" + iconUrl );

            // The response is handled in this delegate. The method returns right after Send, so
            // the callback runs later, once the request completes.
            var request = new BestHTTP.HTTPRequest(new Uri(iconUrl),
                delegate(BestHTTP.HTTPRequest originalRequest, BestHTTP.HTTPResponse response) 
                {
                    if ( response == null )
                    {
                        Debug.LogError( "ShooterData.GetClosedTexture() -> Error thrown while downloading file from \"" + iconUrl + "\": NULL response!" );

                        if ( callback != null )
                        {
                            callback( null );
                        }
                    }
                    else if ( !response.IsSuccess )
                    {
                        Debug.LogError( "ShooterData.GetClosedTexture() -> Error thrown while downloading file from \"" + iconUrl + "\": " + response.StatusCode + ": " + response.Message );

                        if ( callback != null )
                        {
                            callback( null );
                        }
                    }
                    else if ( response.DataAsTexture2D != null )
                    {
                        // Filtering and wrap settings are set on the downloaded texture before
                        // Apply uploads it.
                        Texture2D tex = response.DataAsTexture2D;
                        tex.filterMode = FilterMode.Trilinear;
                        tex.anisoLevel = 8;
                        tex.wrapMode = TextureWrapMode.Clamp;
                        tex.Apply(  );

                        // The texture is saved as PNG under the versioned cache path so later
                        // sessions read it from disk. Write failures are reported to the user, but
                        // the texture is still cached in memory and returned.
                        SafeWrite.WriteResult result = SafeWrite.Write( imagePath, tex.EncodeToPNG(), true, true );
                        switch ( result )
                        {
                            case SafeWrite.WriteResult.Success:
                                break;

                            case SafeWrite.WriteResult.DiskFull:
                            case SafeWrite.WriteResult.ExceptionWriteBytes:
                                CGlobals.HandleDiskFull( result.ToString(  ) );
                                break;

                            default:
                                string errorString = result.ToString(  );
                                PopupManager.SpawnError( "fileWriteError", null, 2.0f, errorString );
                                break;
                        }

                        ms_ClosedSprites.AddOrInsert( ItemId, tex );

                        if ( callback != null )
                        {
                            callback( ms_ClosedSprites[ ItemId ] );
                        }
                    }
                    else
                    {
                        Debug.LogError( "ShooterData.GetClosedTexture() -> Error thrown while loading texture from \"" + iconUrl + "\": Texture2D note returned!" );

                        if ( callback != null )
                        {
                            callback( null );
                        }
                    }
                });
            
            request.Send();
            return;
        }

        Debug.Log( "Attempting to download main asset package for " + ItemId + " because Closed Texture couldn't be found." );
        
        // Last resort: fetch the whole archive, then run the full lookup again if the icon file
        // now sits under DataPath; otherwise report null.
        ConfirmAssets( delegate ( bool success )
        {            
            imagePath = DataPath + '/' + ICON_FILE;
            if ( success && File.Exists(imagePath) )
            {
                GetClosedTexture(callback);
            }
            else
            {               
                Debug.LogError("DownloadAssets() failed in GetClosedTexture() on " + ItemId);
                if ( callback != null )
                {
                    callback(null);
                }
            }
        } );  
    }

    public void GetOpenedSprite( Callback<Sprite> callback )
    {
        // Portrait counterpart of GetClosedSprite: the whole texture becomes a new Sprite, and
        // null passes through as null.
        GetOpenedTexture(delegate(Texture2D texture)
        {
            Sprite result = null;
            
            if ( texture )
            {
                result = Sprite.Create(texture, 
                                       new Rect(0, 0, texture.width, texture.height),
                                       new Vector2(texture.width / 2f, texture.height / 2f));
                // Names the sprite after PORTRAIT_FILE without its extension.
                result.name = PORTRAIT_FILE.Split('.')[0];
            }

            if ( callback != null )
            {
                callback( result );
            }
        });
    }

    /// <summary>
    /// Same lookup chain as GetClosedTexture, but for PORTRAIT_FILE, PortraitURL and the portrait
    /// cache.
    /// </summary>
    public void GetOpenedTexture( Callback<Texture2D> callback )
    {
        if ( string.IsNullOrEmpty(ItemId) )
        {
            Debug.LogWarning("Tried to GetOpenedTexture for for a shooter with no ItemId!");

            if ( callback != null )
            {
                callback(null);
            }
            return;
        }

        if ( ms_OpenedSprites.ContainsKey( ItemId ) &&
             ms_OpenedSprites[ItemId] != null )
        {
            if ( callback != null )
            {
                callback( ms_OpenedSprites[ ItemId ] );
            }
            return;
        }

        // Uses the versioned folder, so each version keeps its own cached portrait.
        string versionedPath = AssetCacheManager.GetCachePath( typeof(ShooterData), ItemId, VersionId );
        string imagePath = versionedPath + '/' + PORTRAIT_FILE;
        if ( File.Exists( imagePath ) )
        {
            Texture2D loadedTexture = GetTexture(imagePath);

            if ( loadedTexture != null )
            {
                ms_OpenedSprites.AddOrInsert( ItemId, loadedTexture );

                if ( callback != null )
                {
                    callback( ms_OpenedSprites[ ItemId ] );
                }
                return;
            }
            else
            {
                // Deleting the unreadable file lets the download below write a fresh copy.
                File.Delete( imagePath );
            }
        }

        if ( !string.IsNullOrEmpty(PortraitURL) )
        {
            string portraitUrl;

            // Same relative-URL rule as the icon: "shooters/abc_open.png" becomes BaseAssetURL +
            // "/shooters/abc_open.png".
            if ( PortraitURL.StartsWith("/") || !PortraitURL.Contains("http://") && !PortraitURL.Contains("https://") )
            {
                portraitUrl = (PortraitURL.StartsWith("/")) ? AssetCacheManager.BaseAssetURL + PortraitURL :
                                                              AssetCacheManager.BaseAssetURL + '/' + PortraitURL;
            }
            else
            {
                portraitUrl = PortraitURL;
            }

            Debug.Log( "Attempting to download Opened Texture for " + ItemId + " from: " + portraitUrl );

            var request = new BestHTTP.HTTPRequest(new Uri(portraitUrl),
                delegate(BestHTTP.HTTPRequest originalRequest, BestHTTP.HTTPResponse response) 
                {
                    if ( response == null )
                    {
                        Debug.LogError( "ShooterData.GetOpenedTexture() -> Error thrown while loading texture from \"" + portraitUrl + "\": NULL response!" );

                        if ( callback != null )
                        {
                            callback( null );
                        }
                    }
                    else if ( !response.IsSuccess )
                    {
                        Debug.LogError( "ShooterData.GetOpenedTexture() -> Error thrown while downloading file from \"" + portraitUrl + "\": " + response.StatusCode + ": " + response.Message );
                        
                        if ( callback != null )
                        {
                            callback( null );
                        }
                    }
                    else if ( response.DataAsTexture2D != null )
                    {
                        Texture2D tex = response.DataAsTexture2D;
                        tex.filterMode = FilterMode.Trilinear;
                        tex.anisoLevel = 8;
                        tex.wrapMode = TextureWrapMode.Clamp;
                        tex.Apply();

                        // Saved as PNG for later sessions. The in-memory cache and the callback
                        // get the texture even when the write fails.
                        SafeWrite.WriteResult result = SafeWrite.Write( imagePath, tex.EncodeToPNG(), true, true );
                        switch ( result )
                        {
                            case SafeWrite.WriteResult.Success:
                                break;

                            case SafeWrite.WriteResult.DiskFull:
                            case SafeWrite.WriteResult.ExceptionWriteBytes:
                                CGlobals.HandleDiskFull( result.ToString(  ) );
                                break;

                            default:
                                string errorString = result.ToString(  );
                                PopupManager.SpawnError( "fileWriteError", null, 2.0f, errorString );
                                break;
                        }

                        ms_OpenedSprites.AddOrInsert(ItemId, tex);

                        if ( callback != null )
                        {
                            callback( ms_OpenedSprites[ ItemId ] );
                        }
                    }
                    else
                    {
                        Debug.LogError("ShooterData.GetOpenedTexture() -> Error thrown while loading texture from \"" + portraitUrl + "\": Texture2D not returned!");
                        
                        if ( callback != null )
                        {
                            callback( null );
                        }
                    }
                });
            
            request.Send();
            return;
        }

        Debug.Log( "Attempting to download main asset package for " + ItemId + " because Opened Texture couldn't be found." );

        // Fetches the archive and runs the full lookup again once the portrait is present under
        // DataPath.
        ConfirmAssets( delegate ( bool success )
        {
            imagePath = DataPath + '/' + PORTRAIT_FILE;
            if ( success && File.Exists( imagePath ) )
            {
                GetOpenedTexture( callback );
            }
            else
            {
                Debug.LogError("DownloadAssets() failed in GetOpenedTexture() on " + ItemId);
                if ( callback != null )
                {
                    callback(null);
                }
            }
        } );  
    }

    /// <summary>
    /// Builds the closed body material from closed-mat.json under DataPath and caches it by ItemId.
    /// The callback must be non-null, because several paths invoke it without a check. A missing
    /// DataPath or file triggers ConfirmAssets, followed by a retry or a null result.
    /// </summary>
    public void GetClosedMaterial( Callback<Material> callback )
    {
        if ( string.IsNullOrEmpty(ItemId) )
        {
            Debug.LogWarning("Tried to GetClosedMaterial for for a shooter with no ItemId!");
            callback( null );
            return;
        }

        if ( ms_ClosedMaterials.ContainsKey( ItemId ) &&
             ms_ClosedMaterials[ItemId] != null )
        {
            callback( ms_ClosedMaterials[ ItemId ] );
            return;
        }

        // DataPath is empty before the first archive download, while a download is running, or
        // after Initialize cleared a deleted folder. A successful download sets it, so the retry
        // gets past this check.
        if ( string.IsNullOrEmpty(DataPath) )
        {
            Debug.LogWarning("Tried to GetClosedMaterial for " + ItemId + " which didn't have a DataPath!");

            ConfirmAssets( delegate ( bool success )
            {
                if ( success && !string.IsNullOrEmpty( DataPath ) )
                {
                    GetClosedMaterial( callback );
                }
                else
                {               
                    Debug.LogError("DownloadAssets() failed in GetClosedMaterial() on " + ItemId);
                    if ( callback != null )
                    {
                        callback( null );
                    }
                }
            } );

            return;
        }

        string dataFile = DataPath + '/' + CLOSED_MATERIAL_FILE;
        if ( !File.Exists(dataFile) )
        {
            Debug.LogWarning("Tried to GetClosedMaterial for " + ItemId + ", but no file could be found!");

            ConfirmAssets( delegate ( bool success )
            {
                if ( success && File.Exists( dataFile ) )
                {
                    GetClosedMaterial( callback );
                }
                else
                {               
                    Debug.LogError("DownloadAssets() failed in GetClosedMaterial() on " + ItemId);
                    if ( callback != null )
                    {
                        callback( null );
                    }
                }
            } );

            return;
        }

        string fileData = File.ReadAllText( dataFile );
        // An empty file triggers a new download. The callback is invoked again only if that
        // download succeeds.
        if ( string.IsNullOrEmpty( fileData ) )
        {
            Debug.LogWarning( "Tried to GetClosedMaterial for " + ItemId + ", but the mat.json file couldn't be read!" );

            ConfirmAssets( delegate ( bool success )
            {
                if ( success )
                {
                    GetClosedMaterial( callback );
                }
            });

            return;
        }

        // Keys missing from the file take the MaterialData defaults.
        MaterialData matData = new MaterialData( new JSONObject( fileData ) );

        Material result = SetupMaterialFromJSON( matData, "closed" );
        if ( result == null )
        {
            Debug.LogWarning("Tried to GetClosedMaterial for " + ItemId + ", but the material couldn't be created!");

            ConfirmAssets( delegate ( bool success )
            {
                if ( success )
                {
                    GetOpenedMaterial( callback );
                }
            });

            return;
        }

        // The name combines ItemId and variant, for example "abc-closed".
        result.name = ItemId + "-closed";

        ms_ClosedMaterials.AddOrInsert( ItemId, result );

        callback( result );
   }

    /// <summary>
    /// Opened counterpart of GetClosedMaterial. It reads opened-mat.json and the "opened" texture
    /// set, caches by ItemId, and needs a non-null callback.
    /// </summary>
    public void GetOpenedMaterial( Callback<Material> callback )
    {
        if ( string.IsNullOrEmpty(ItemId) )
        {
            Debug.LogWarning("Tried to GetOpenedMaterial for for a shooter with no ItemId!");
            callback( null );
            return;
        }

        if ( ms_OpenedMaterials.ContainsKey( ItemId ) &&
             ms_OpenedMaterials[ItemId] != null )
        {
            callback( ms_OpenedMaterials[ ItemId ] );
            return;
        }

        if ( string.IsNullOrEmpty(DataPath) )
        {
            Debug.LogWarning("Tried to GetOpenedMaterial for " + ItemId + " which didn't have a DataPath!");

            ConfirmAssets( delegate ( bool success )
            {
                if ( success && !string.IsNullOrEmpty( DataPath ) )
                {
                    GetOpenedMaterial( callback );
                }
                else
                {               
                    Debug.LogError("DownloadAssets() failed in GetOpenedMaterial() on " + ItemId);
                    if ( callback != null )
                    {
                        callback( null );
                    }
                }
            } );

            return;
        }

        string dataFile = DataPath + '/' + OPENED_MATERIAL_FILE;
        if ( !File.Exists(dataFile) )
        {
            Debug.LogWarning("Tried to GetOpenedMaterial for " + ItemId + ", but no file could be found!");

            ConfirmAssets( delegate ( bool success )
            {
                if ( success && File.Exists( dataFile ) )
                {
                    GetOpenedMaterial( callback );
                }
                else
                {               
                    Debug.LogError("DownloadAssets() failed in GetOpenedMaterial() on " + ItemId);
                    if ( callback != null )
                    {
                        callback( null );
                    }
                }
            } );

            return;
        }

        string fileData = File.ReadAllText( dataFile );
        if ( string.IsNullOrEmpty( fileData ) )
        {
            Debug.LogWarning( "Tried to GetOpenedMaterial for " + ItemId + ", but the mat.json file couldn't be read!" );

            ConfirmAssets( delegate ( bool success )
            {
                if ( success )
                {
                    GetOpenedMaterial( callback );
                }
            });

            return;
        }

        // Keys missing from the opened material file take the MaterialData defaults.
        MaterialData matData = new MaterialData( new JSONObject( fileData ) );

        Material result = SetupMaterialFromJSON( matData, "opened" );
        if ( result == null )
        {
            Debug.LogWarning("Tried to GetOpenedMaterial for " + ItemId + ", but the material couldn't be created!");

            ConfirmAssets( delegate ( bool success )
            {
                if ( success )
                {
                    GetOpenedMaterial( callback );
                }
            });

            return;
        }

        // The name combines ItemId and variant, for example "abc-opened".
        result.name = ItemId + "-opened";

        ms_OpenedMaterials.AddOrInsert( ItemId, result );

        callback( result );
    }

    /// <summary>
    /// Builds a see-through body material from the opened material JSON and textures, using an
    /// invisible shader chosen by shader quality. No height map or strength values are applied. The
    /// callback must be non-null; on the missing-file paths it receives null once the download
    /// fails.
    /// </summary>
    public void GetInvisibleMaterial( Callback<Material> callback )
    {
        if ( string.IsNullOrEmpty(ItemId) )
        {
            Debug.LogWarning("Tried to GetInvisibleMaterial for for a shooter with no ItemId!");
            callback( null );
            return;
        }

        if ( ms_InvisibleMaterials.ContainsKey( ItemId ) &&
             ms_InvisibleMaterials[ItemId] != null )
        {
            callback( ms_InvisibleMaterials[ ItemId ] );
            return;
        }

        if ( string.IsNullOrEmpty(DataPath) )
        {
            Debug.LogWarning("Tried to GetInvisibleMaterial for " + ItemId + " which didn't have a DataPath!");

            ConfirmAssets( delegate ( bool success )
            {
                if ( success && !string.IsNullOrEmpty( DataPath ) )
                {
                    GetInvisibleMaterial( callback );
                }
                else
                {               
                    Debug.LogError("DownloadAssets() failed in GetInvisibleMaterial() on " + ItemId);
                    if ( callback != null )
                    {
                        callback( null );
                    }
                }
            } );

            return;
        }

        string dataFile = DataPath + '/' + OPENED_MATERIAL_FILE;
        if ( !File.Exists(dataFile) )
        {
            Debug.LogWarning("Tried to GetInvisibleMaterial for " + ItemId + ", but no file could be found!");

            ConfirmAssets( delegate ( bool success )
            {
                if ( success && File.Exists( dataFile ) )
                {
                    GetInvisibleMaterial( callback );
                }
                else
                {               
                    Debug.LogError("DownloadAssets() failed in GetInvisibleMaterial() on " + ItemId);
                    if ( callback != null )
                    {
                        callback( null );
                    }
                }
            } );

            return;
        }

        string fileData = File.ReadAllText( dataFile );
        if ( string.IsNullOrEmpty( fileData ) )
        {
            Debug.LogWarning( "Tried to GetInvisibleMaterial for " + ItemId + ", but the mat.json file couldn't be read!" );

            ConfirmAssets( delegate ( bool success )
            {
                if ( success && File.Exists( dataFile ) )
                {
                    GetInvisibleMaterial( callback );
                }
                else
                {               
                    Debug.LogError("DownloadAssets() failed in GetInvisibleMaterial() on " + ItemId);
                    if ( callback != null )
                    {
                        callback( null );
                    }
                }
            } );

            return;
        }

        Shader shader = null;
        // Picks the invisible shader by quality; High and any unlisted quality use
        // "Shooter/Invisible".
        switch ( DeviceQualityManager.GetShaderQuality )
        {
            case DeviceQualityManager.Quality.Low:
                shader = Shader.Find( "Shooter/InvisibleLow" );
                break;

            case DeviceQualityManager.Quality.Medium:
                shader = Shader.Find( "Shooter/InvisibleMedium" );
                break;

            case DeviceQualityManager.Quality.High:
            default:
                shader = Shader.Find( "Shooter/Invisible" );
                break;
        }

        // If the chosen shader isn't found, Transparent/Diffuse is tried. If that is absent too,
        // the callback gets null and nothing is cached.
        if ( shader == null )
        {
            Debug.LogError("Failed to find correct Invisible shader for Quality: " + DeviceQualityManager.GetShaderQuality);
            shader = Shader.Find("Transparent/Diffuse");

            if ( shader == null )
            {
                Debug.LogError("Failed to get absolute fallback shader \"Transparent/Diffuse\"!");
                callback( null );
                return;
            }
        }

        Material result = new Material(shader);

        JSONObject materialJSON = new JSONObject(fileData);
        // The defaults here differ from MaterialData: a missing _Shininess becomes 0.333 for this
        // material, not 0.8.
        Color specColor = materialJSON.Get("_SpecColor", JSONObject.obj).ReadColor();
        Texture2D diffuseTex = GetTexture(DataPath + '/' + OPENED_DIFFUSE_FILE);
        if ( diffuseTex )
        {
            diffuseTex.name = ItemId + "_diffuse";
            diffuseTex.filterMode = FilterMode.Trilinear;
            diffuseTex.anisoLevel = 8;
            diffuseTex.wrapMode = TextureWrapMode.Repeat;
        }
        Color emitColor = materialJSON.Get("_IllumColor", JSONObject.obj).ReadColor();
        Texture2D emitTex = GetTexture(DataPath + '/' + OPENED_EMISSION_FILE );
        if ( emitTex )
        {
            emitTex.name = ItemId + "_emission";
            emitTex.filterMode = FilterMode.Trilinear;
            emitTex.anisoLevel = 8;
            emitTex.wrapMode = TextureWrapMode.Repeat;

            // Textures from GetTexture stay readable because LoadImage leaves them readable by
            // default, which lets GetPixels32 and SetPixels32 work on them.
            if ( DeviceQualityManager.GetShaderQuality == DeviceQualityManager.Quality.Low )
            {
                // Bake emission into the opaque pixels so that the EmissionTransparent shader doesn't
                // have to manage blending in that step

                Color32 emissionColor = emitColor;

                Color32[] pixels = emitTex.GetPixels32();

                for ( int i = 0; i < pixels.Length; i++ )
                {
                    // The red channel sets both brightness and alpha. Red 128 gives emitVal ≈
                    // 0.502, so an emission colour of (255, 128, 0) becomes (128, 64, 0) with
                    // alpha 128, and black pixels become fully transparent.
                    float emitVal = (float) pixels[i].r / 255.0f;
                    pixels[i].r = (byte) (emitVal * emissionColor.r);
                    pixels[i].g = (byte) (emitVal * emissionColor.g);
                    pixels[i].b = (byte) (emitVal * emissionColor.b);
                    pixels[i].a = (byte) (emitVal * 255.0f);
                }

                emitTex.SetPixels32( pixels );
                emitTex.Apply();
            }
        }

        if (result.HasProperty("_SpecColor"))
            result.SetColor("_SpecColor", specColor);
        if (result.HasProperty("_Shininess"))
            result.SetFloat("_Shininess", materialJSON.Get("_Shininess", 0.333f));
        if (result.HasProperty("_MainTex"))
            result.SetTexture("_MainTex", diffuseTex);
        if (result.HasProperty("_IllumColor"))
            result.SetColor("_IllumColor", emitColor);
        if (result.HasProperty("_Illum"))
            result.SetTexture("_Illum",emitTex);
        // Alpha comes from "_Alpha" (default 0.333). It is written to an _Alpha property when the
        // shader has one; otherwise it replaces only the alpha of _Color and keeps that colour's
        // RGB.
        if (result.HasProperty("_Alpha"))
        {
            result.SetFloat("_Alpha", materialJSON.Get("_Alpha", 0.333f));
        }
        else if (result.HasProperty("_Color"))
        {
            Color baseColor = result.GetColor("_Color");
            baseColor.a = materialJSON.Get("_Alpha", 0.333f);
            result.SetColor("_Color", baseColor );
        }

        result.name = ItemId + "-invisible";

        // Cached by ItemId, so later calls skip the file reads and pixel baking.
        ms_InvisibleMaterials.AddOrInsert( ItemId, result );

        callback( result );
    }

    /// <summary>
    /// Reads "FrameColor" from the opened material JSON and falls back to DEFAULT_FRAME_COLOR. The
    /// callback must be non-null. An empty ItemId, or a failed download on the missing-path or
    /// missing-file routes, yields the default colour.
    /// </summary>
    public void GetFrameColor( Callback<Color> callback )
    {
        if ( string.IsNullOrEmpty(ItemId) )
        {
            Debug.LogWarning("Tried to GetFrameColor for for a shooter with no ItemId!");
            callback( DEFAULT_FRAME_COLOR );
            return;
        }

        if ( ms_FrameColors.ContainsKey( ItemId ) )
        {
            callback( ms_FrameColors[ ItemId ] );
            return;
        }

        if ( string.IsNullOrEmpty(DataPath) )
        {
            Debug.LogWarning("Tried to GetFrameColor for " + ItemId + " which didn't have a DataPath!");

            ConfirmAssets( delegate ( bool success )
            {
                if ( success && !string.IsNullOrEmpty( DataPath ) )
                {
                    GetFrameColor( callback );
                }
                else
                {               
                    Debug.LogError("DownloadAssets() failed in GetFrameColor() on " + ItemId);
                    if ( callback != null )
                    {
                        callback( DEFAULT_FRAME_COLOR );
                    }
                }
            } );

            return;
        }

        string dataFile = DataPath + '/' + OPENED_MATERIAL_FILE;
        if ( !File.Exists(dataFile) )
        {
            Debug.LogWarning("Tried to GetFrameColor for " + ItemId + ", but no file could be found!");

            ConfirmAssets( delegate ( bool success )
            {
                if ( success && File.Exists( dataFile ) )
                {
                    GetFrameColor( callback );
                }
                else
                {               
                    Debug.LogError("DownloadAssets() failed in GetInvisibleMaterial() on " + ItemId);
                    if ( callback != null )
                    {
                        callback( DEFAULT_FRAME_COLOR );
                    }
                }
            } );

            return;
        }

        string fileData = File.ReadAllText( dataFile );
        if ( string.IsNullOrEmpty( fileData ) )
        {
            Debug.LogWarning( "Tried to GetFrameColor for " + ItemId + ", but the mat.json file couldn't be read!" );

            ConfirmAssets( delegate ( bool success )
            {
                if ( success )
                {
                    GetFrameColor( callback );
                }
            } );

            return;
        }
        
        JSONObject json = new JSONObject(fileData);
        // A file without FrameColor caches the default colour, so the file isn't read again for
        // that ItemId.
        if ( json.HasField("FrameColor") )
        {
            ms_FrameColors.AddOrInsert(ItemId, json.Get("FrameColor", JSONObject.obj).ReadColor());
        }
        else
        {
            ms_FrameColors.AddOrInsert( ItemId, DEFAULT_FRAME_COLOR );
        }

        callback( ms_FrameColors[ ItemId ] );
    }

    #endregion // ItemImage Methods

    /// <summary>
    /// Builds a body material from matData and from textures named prefix + "_texture.jpg",
    /// "_emission.jpg" and "_height.jpg" under DataPath. Returns null only when neither the chosen
    /// shader nor Mobile/Diffuse is found. A missing texture stays null and is assigned as null.
    /// </summary>
    protected Material SetupMaterialFromJSON( MaterialData matData, string prefix )
    {
        Texture2D diffuseTex = null;
        Texture2D emitTex = null;
        Texture2D heightTex = null;
       
        Color specColor = matData.SpecularColor;        
        Color emitColor = matData.EmissionColor;

        diffuseTex = GetTexture(DataPath + '/' + prefix + "_texture.jpg");
        if ( diffuseTex )
        {
            diffuseTex.name = ItemId + "_diffuse";
            diffuseTex.filterMode = FilterMode.Trilinear;
            diffuseTex.anisoLevel = 8;
            diffuseTex.wrapMode = TextureWrapMode.Repeat;
        }
        
        emitTex = GetTexture(DataPath + '/' + prefix + "_emission.jpg");
        if ( emitTex )
        {
            emitTex.name = ItemId + "_emission";
            emitTex.filterMode = FilterMode.Trilinear;
            emitTex.anisoLevel = 8;
            emitTex.wrapMode = TextureWrapMode.Repeat;

            // On low quality the emission colour is baked into the texture pixels, using the same
            // per-pixel scheme as GetInvisibleMaterial.
            if ( DeviceQualityManager.GetShaderQuality == DeviceQualityManager.Quality.Low )
            {
                // Bake emission into the opaque pixels so that the EmissionTransparent shader doesn't
                // have to manage blending in that step

                Color32 emissionColor = emitColor;

                Color32[] pixels = emitTex.GetPixels32();

                for ( int i = 0; i < pixels.Length; i++ )
                {
                    float emitVal = (float) pixels[i].r / 255.0f;
                    pixels[i].r = (byte) (emitVal * emissionColor.r);
                    pixels[i].g = (byte) (emitVal * emissionColor.g);
                    pixels[i].b = (byte) (emitVal * emissionColor.b);
                    pixels[i].a = (byte) (emitVal * 255.0f);
                }

                emitTex.SetPixels32( pixels );
                emitTex.Apply();
            }
        }
        
        // The height map is skipped for crystals and on low quality, so heightTex stays null
        // there.
        if ( !IsCrystal && DeviceQualityManager.GetShaderQuality != DeviceQualityManager.Quality.Low )
        {
            heightTex = GetTexture(DataPath + '/' + prefix + "_height.jpg");
            if ( heightTex )
            {
                heightTex.name = ItemId + "_height";
                heightTex.filterMode = FilterMode.Trilinear;
                heightTex.anisoLevel = 8;
                heightTex.wrapMode = TextureWrapMode.Repeat;
            }
        }

        Shader shader = null;
        // Crystals use the same shader at every quality level.
        if ( IsCrystal )
        {
            shader = Shader.Find( "Shooter/Crystal" );
        }
        else
        {
            switch ( DeviceQualityManager.GetShaderQuality )
            {
                case DeviceQualityManager.Quality.Low:
                    shader = Shader.Find( "Shooter/BodyLow" );
                    break;

                case DeviceQualityManager.Quality.Medium:
                    shader = Shader.Find( "Shooter/BodyMedium" );
                    break;

                case DeviceQualityManager.Quality.High:
                default:
                    shader = Shader.Find( "Shooter/Body" );
                    break;
            }
        }

        if ( shader == null )
        {
            Debug.LogError("Failed to find correct shader for Quality: " + DeviceQualityManager.GetShaderQuality);
            shader = Shader.Find("Mobile/Diffuse");

            if ( shader == null )
            {
                Debug.LogError("Failed to get absolute fallback shader \"Mobile/Diffuse\"!");
                return null;
            }
        }

        Material readMat = new Material(shader);

        if ( readMat == null )
        {
            Debug.LogError("Failed to create material from matData: " + matData.ToString());
            return null;
        }

        // Each property is set only if the chosen shader declares it, because the body, crystal
        // and fallback shaders expose different properties.
        if (readMat.HasProperty("_SpecColor"))
        {
            readMat.SetColor("_SpecColor", specColor);
        }

        if (readMat.HasProperty("_Shininess"))
        {
            readMat.SetFloat("_Shininess", matData.Shininess);
        }

        if (readMat.HasProperty("_MainTex"))
        {
            readMat.SetTexture("_MainTex", diffuseTex);
        }

        if (readMat.HasProperty("_IllumColor"))
        {
            readMat.SetColor("_IllumColor", emitColor);
        }

        if (readMat.HasProperty("_Illum"))
        {
            readMat.SetTexture("_Illum",emitTex);
        }

        if (readMat.HasProperty("_Height"))
        {
            readMat.SetTexture("_Height", heightTex);
        }

        if (readMat.HasProperty("_HeightStep"))
        {
            // One texel of the diffuse texture: a 1024-wide texture gives about 0.000977. A shader
            // with this property needs the diffuse texture to have loaded.
            readMat.SetFloat("_HeightStep", 1f / diffuseTex.width);
        }
        
        if ( readMat.HasProperty("_HeightScale"))
        {
            readMat.SetFloat("_HeightScale", matData.Height);
        }
        
        if ( readMat.HasProperty("_ReflectionStrength"))
        {
            readMat.SetFloat("_ReflectionStrength", matData.ReflectionStrength);
        }
        
        if ( readMat.HasProperty("_EnvironmentLight"))
        {
            // The JSON key _LightStrength feeds the shader property _EnvironmentLight.
            readMat.SetFloat("_EnvironmentLight", matData.LightStrength);
        }
        
        if ( readMat.HasProperty("_Emission"))
        {
            readMat.SetFloat("_Emission", matData.EmissionStrength);
        }

        if ( readMat.HasProperty("_RefractTex"))
        {
            // Loaded from Resources on each material build.
            readMat.SetTexture("_RefractTex", Resources.Load<Cubemap>(CRYSTAL_CUBEMAP_PATH) );
        }
        
        return readMat;
    }
    
    /// <summary>
    /// Decodes an image file into a new texture. Returns null when the file is missing or when
    /// LoadImage can't decode the bytes.
    /// </summary>
    protected Texture2D GetTexture( string filePath )
    {
        if ( !File.Exists( filePath ) )
        {
            Debug.LogWarning( "Tried to GetTexture for " + ItemId + ", but no file could be found! path = " + filePath );
            return null;
        }

        byte[] imageData = File.ReadAllBytes( filePath );
        if ( imageData == null )
        {
            Debug.LogWarning( "Tried to GetTexture for " + ItemId + ", but the texture file couldn't be read! path = " + filePath );
            return null;
        }

        // The 1024x1024 size is a placeholder; LoadImage replaces it with the decoded image's own
        // size.
        Texture2D tex = new Texture2D( 1024, 1024, TextureFormat.ARGB32, false );
        if ( !tex.LoadImage( imageData ) )
        {
            Debug.LogWarning( "Tried to GetTexture for " + ItemId + ", but the texture couldn't be created! path = " + filePath );
            return null;
        }

        return tex;
    }

    /// <summary>
    /// Coalesces requests. Each call queues its callbacks, and only a call that finds the queue
    /// empty starts any work; later calls wait for the same outcome. Every finishing path calls
    /// CallDownloadCB with clear, which empties the queue so the next call starts over.
    /// </summary>
    protected void DownloadAssets( Callback<bool> resultCB = null, Callback<float> progressCB = null, bool force = false )
    {
        m_DownloadCBs.Add(new KeyValuePair<Callback<bool>, Callback<float>>(resultCB, progressCB));
        if (m_DownloadCBs.Count > 1)
        {
            return;
        }

        // DataPath stays null while the cache scan or download runs, so getters checking it during
        // that time see it as empty.
        DataPath = null;

        if ( string.IsNullOrEmpty( URL ) )
        {
            Debug.LogWarning("DownloadAssets() for " + ItemId + " has no DataURL");
            CallDownloadCB(false, 1, true);
            return;
        }

        // Takes the extension after the last dot: "shooters/abc.zip" gives "zip". The archive name
        // for ItemId "abc" with VersionId 3 is "abc_v3.zip".
        string[] urlSplit = this.URL.Split('.');
        string extension = urlSplit[urlSplit.Length - 1].ToLower( );

        string tempPath = AssetCacheManager.GetTempPath( typeof(ShooterData), ItemId );
        string cachePath = AssetCacheManager.GetCachePath( typeof(ShooterData), ItemId );
        string versionedPath = AssetCacheManager.GetCachePath( typeof(ShooterData), ItemId, VersionId);
        
        string archiveName = ItemId + "_v" + VersionId + '.' + extension;
        string archivePath = tempPath + '/' + archiveName;

        if ( !force )
        {
            // Check for an already cached version of the data and bail out if we find one.
            
            if ( Directory.Exists( cachePath ) )
            {
                string[] dirs = Directory.GetDirectories( cachePath );
                
                foreach ( string dir in dirs )
                {
                    string[] dirSplit = dir.Split( new []{ '/', '\\' } );
                    string dirName = dirSplit[ dirSplit.Length - 1 ];
                    float dirVersionID;
                    
                    // A folder is kept when its name parses as a number at least VersionId and it
                    // holds both material files. With VersionId 2, folders "2" and "3" pass, while
                    // "1" and non-numeric names are deleted. When several folders pass, the last
                    // one enumerated becomes DataPath.
                    if ( Single.TryParse( dirName, out dirVersionID ) &&
                         dirVersionID >= VersionId &&
                         File.Exists( dir + '/' + CLOSED_MATERIAL_FILE ) &&
                         File.Exists( dir + '/' + OPENED_MATERIAL_FILE ) )
                    {
                        DataPath = dir;
                    }
                    else
                    {
                        Debug.Log( "Deleting out of data data for " + ItemId + " from folder \"" + dirName + "\"" );
                        Directory.Delete( dir, true );
                    }
                }
                
                // A usable cached folder ends the call without any network request and reports
                // success to every queued caller.
                if ( !string.IsNullOrEmpty( DataPath ) )
                {
                    CallDownloadCB(true, 1, true);
                    return;
                }
            }
        }
        else
        {
            // Forcing deletes every cached version before downloading.
            if ( Directory.Exists( cachePath ) )
            {
                Directory.Delete( cachePath, true );
            }
        }

        string targetURL;
        // Here only an "http" prefix marks a full URL, so "shooters/abc.zip" becomes BaseAssetURL
        // + "/shooters/abc.zip".
        if ( URL.StartsWith("/") || !URL.StartsWith("http") )
        {
            targetURL = (URL.StartsWith("/")) ? (AssetCacheManager.BaseAssetURL + URL) :
                                                (AssetCacheManager.BaseAssetURL + '/' + URL);
        }
        else
        {
            targetURL = URL;
        }

        switch ( DeviceQualityManager.GetAssetQuality )
        {
            case DeviceQualityManager.Quality.Medium:
            case DeviceQualityManager.Quality.Low:
                // Inserts before the last four characters: ".../shooters/abc.zip" becomes
                // ".../shooters/abc_lo.zip". This assumes a dot plus a three-letter extension.
                targetURL = targetURL.Insert( (targetURL.Length - 4), "_lo" );
                break;

            case DeviceQualityManager.Quality.High:
            default:
                break;
        }

        if (string.IsNullOrEmpty(targetURL))
        {
            Debug.LogWarning("No targetURL for " + ItemId);
            CallDownloadCB(false, 1, true);
            return;
        }


        Debug.Log( "Download " + ItemId + " data: " + targetURL );

        // Start time for the duration logged after extraction.
        DateTime utcNow = DateTime.UtcNow;

        new BestHTTP.HTTPRequest(new Uri(targetURL),
            delegate(BestHTTP.HTTPRequest originalRequest, BestHTTP.HTTPResponse response)
            {
                if ( response == null )
                {
                    Debug.LogError( "Failed to download item data for " + ItemId + " -> NULL response." );
                    CallDownloadCB(false, 1, true );
                }
                else if ( !response.IsSuccess )
                {
                    Debug.LogError( "Failed to download item data for " + ItemId + " -> " + response.StatusCode + ": " + response.Message );
                    CallDownloadCB(false, 1, true );
                }
                else if (response.Data != null)
                {
                    // The archive goes into the temp folder. A failed write is reported, but
                    // extraction is still attempted afterwards.
                    SafeWrite.WriteResult result = SafeWrite.Write( archivePath, response.Data, true, true);
                    switch ( result )
                    {
                        case SafeWrite.WriteResult.Success:
                            break;

                        case SafeWrite.WriteResult.DiskFull:
                        case SafeWrite.WriteResult.ExceptionWriteBytes:
                            CGlobals.HandleDiskFull( result.ToString(  ) );
                            break;

                        default:
                            string errorString = result.ToString(  );
                            PopupManager.SpawnError( "fileWriteError", null, 2.0f, errorString );
                            break;
                    }
                    
                    // Extracts into this version's cache folder; an empty return means extraction
                    // failed. The temp folder is deleted whatever the outcome.
                    string extractedFolderName = CTools.ExtractArchive( archivePath, versionedPath );

                    if ( Directory.Exists( tempPath ) )
                    {
                        Directory.Delete( tempPath, true );
                    }

                    if ( string.IsNullOrEmpty( extractedFolderName ) )
                    {
                        Debug.LogWarning("DownloadData -> Failed to Extract Tar Archive for " + ItemId);
                        CallDownloadCB(false, 1, true);
                    }
                    else
                    {
                        Debug.Log( "DownloadData -> Downloaded and extracted archive for " + ItemId + " from " + targetURL + "\n" +
                                  "Operation took " + (DateTime.UtcNow - utcNow).TotalSeconds + "s." );
                        // DataPath is set before the callbacks run, so retries in the getters find
                        // the extracted files.
                        DataPath = extractedFolderName;
                        CallDownloadCB(true, 1, true );
                    }
                }
                else
                {
                    Debug.LogError( "Failed to download item data for " + ItemId + " -> " + response.StatusCode + ": " + response.Message );
                    CallDownloadCB(false, 1, true );
                }
            })
        {
            // Turns off BestHTTP's own response cache; the archive is kept only through the cache
            // paths above.
            DisableCache = true,
            OnProgress = delegate(BestHTTP.HTTPRequest originalRequest, int downloaded, int downloadLength)
            {
                // Sends the same fraction to every queued progress callback: 512 of 2048 bytes
                // gives 0.25. An unknown length of 0 gives a non-finite value.
                float prog = (float) downloaded / downloadLength;
                m_DownloadCBs.ForEach(delegate(KeyValuePair<Callback<bool>, Callback<float>> kvp)
                {
                    if ( kvp.Value != null )
                    {
                        kvp.Value( prog );
                    }
                });
            },
            ConnectTimeout = TimeSpan.FromSeconds(10.0)
        }.Send();
    }

    /// <summary>
    /// Pending (result, progress) callback pairs for this instance. The list is non-empty only
    /// while DownloadAssets is working. Copies from GetShooterFromID have their own queues.
    /// </summary>
    private readonly List<KeyValuePair<Callback<bool>, Callback<float>>> m_DownloadCBs = new List<KeyValuePair<Callback<bool>, Callback<float>>>();
    /// <summary>
    /// Each queued pair gets the final progress and then the result, in the order the pairs were
    /// queued. Clearing resets the queue so the next DownloadAssets call starts its own work.
    /// </summary>
    private void CallDownloadCB(bool result, float progress, bool clear = false)
    {
        m_DownloadCBs.ForEach(delegate(KeyValuePair<Callback<bool>, Callback<float>> kvp)
        {
            if ( kvp.Value != null  )
            {
                kvp.Value( progress );
            }

            if ( kvp.Key != null )
            {
                kvp.Key( result );
            }
        });

        if ( clear )
        {
            m_DownloadCBs.Clear(  );
        }
    }
}
