/*
 * Resolves a shooter's files under EditorTools.CyvavelDataPath: its source JSON, closed and open
 * icons, and opened asset archives in normal and low variants. Each lookup returns null when the
 * data path is unset or the file does not exist. Otherwise it wraps the full path in a reference
 * object.
 */
namespace StandaloneEditor
{
    public static class ShooterDataExtensions
    {
        // Raw shooter data access
        public static JsonRef GetSourceShooterData(string itemId)
        {
            if (string.IsNullOrEmpty(EditorTools.CyvavelDataPath))
                return null;

            // The item file sits in a shooters folder under the data path, named after the item id
            // with a .json extension.
            string fileName = EditorTools.CyvavelDataPath + "/shooters/" + itemId + ".json";
            if (!System.IO.File.Exists(fileName))
                return null;

            return new JsonRef(fileName);
        }

        public static JsonRef GetSourceShooterData(this ShooterData data)
        {
            return GetSourceShooterData(data.ItemId);
        }

        // Icons
        public static TextureRef GetSourceShooterIconClosed(this ShooterData data)
        {
            if (string.IsNullOrEmpty(EditorTools.CyvavelDataPath))
                return null;

            // The stored URL is appended to the data path with no separator added, so it needs its
            // own leading separator to form a valid path.
            string fileName = EditorTools.CyvavelDataPath + data.IconURL;
            if (!System.IO.File.Exists(fileName))
                return null;

            return new TextureRef(fileName);
        }

        public static TextureRef GetSourceShooterIconOpen(this ShooterData data)
        {
            if (string.IsNullOrEmpty(EditorTools.CyvavelDataPath))
                return null;

            string fileName = EditorTools.CyvavelDataPath + data.PortraitURL;
            if (!System.IO.File.Exists(fileName))
                return null;

            return new TextureRef(fileName);
        }

        // Opened assets
        public static ArchiveRef GetSourceOpenedShooterAssets(this ShooterData data)
        {
            if (string.IsNullOrEmpty(EditorTools.CyvavelDataPath))
                return null;

            string fileName = EditorTools.CyvavelDataPath + data.URL;
            if (!System.IO.File.Exists(fileName))
                return null;

            return new ArchiveRef(fileName);
        }

        public static ArchiveRef GetSourceOpenedShooterAssetsLo(this ShooterData data)
        {
            if (string.IsNullOrEmpty(EditorTools.CyvavelDataPath))
                return null;

            // The low variant inserts _lo before the last four characters, which fits a dot and
            // three-letter extension: pack.dat becomes pack_lo.dat. A URL shorter than four
            // characters makes Insert throw ArgumentOutOfRangeException.
            string fileName = EditorTools.CyvavelDataPath + data.URL.Insert(data.URL.Length - 4, "_lo");
            if (!System.IO.File.Exists(fileName))
                return null;

            return new ArchiveRef(fileName);
        }
    }
}
