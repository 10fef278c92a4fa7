/*
 * Keeps a process-wide cache of string preferences that is loaded lazily from an encrypted save
 * file and written back by Save. Every public accessor first calls EnsureInitialized. That method
 * drops the cache and reloads it whenever NetworkManager.BuildMode differs from the value seen
 * last. Typed Set overloads store values as strings, and typed Get overloads parse them back,
 * falling back to the default on a missing key or a failed parse. Changes reach disk only when
 * Save runs, which encrypts all entries with a key derived from the device identifier.
 */
using UnityEngine;
using System.IO;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

public abstract class SecurePrefs
{
    protected SecurePrefs () { }
    /// <summary>
    /// Shared by every caller. Values are held as strings and converted by the Set and Get
    /// overloads.
    /// </summary>
    private static readonly Dictionary<string, string> ms_Dictionary = new Dictionary<string, string> ();
    private static bool mLoaded = false;
    /// <summary>
    /// Holds the BuildMode the cache was last filled under.
    /// </summary>
    private static string mPrevHost = string.Empty;
	const int KEY_INTERATIONS = 1212;
	
	private static void EnsureInitialized ()
	{
        // A changed build mode empties the cache and forces a fresh Load.
        if (NetworkManager.BuildMode != mPrevHost)
        {
            ms_Dictionary.Clear();
            mLoaded = false;
            mPrevHost = NetworkManager.BuildMode;
        }
		
		if (!mLoaded)
			Load ();
	}

    public static void Load ()
    {
        // This is set before EnsureInitialized so that call does not re-enter Load. If the build
        // mode changed, EnsureInitialized clears the cache and runs one nested Load, after which
        // this call reads the same file again.
        mLoaded = true;
        EnsureInitialized ();
		
        String path = AssetCacheManager.GetSaveFile();
        
		string cryptoString;
        if (File.Exists (path))
        {
            cryptoString = File.ReadAllText (path);
        }
        else
            return;
		
        // Decrypt returns null on error and an empty string for empty input, and both count as
        // failure here. So an empty file, as written after DeleteAll, is deleted on the next load.
        string uncryptoString = Decrypt (cryptoString, SystemInfo.deviceUniqueIdentifier);
        if (string.IsNullOrEmpty (uncryptoString))
        {
            Debug.LogWarning ("Unable to decrypt SecurePrefs.  Deleting file for safety.");
            if (File.Exists (path))
                File.Delete (path);
            return;
        }
		
        // Entries are separated by '\r'. Empty entries are dropped.
        string[] pairs = uncryptoString.Split (new char[]{'\r'}, StringSplitOptions.RemoveEmptyEntries);
        if (pairs == null || pairs.Length == 0)
            return;

        foreach (string pair in pairs)
        {
            // The limit of 2 splits only at the first '|', so "a|b|c" gives key "a" and value
            // "b|c". An entry without '|' yields one element and is skipped, and a later duplicate
            // key overwrites an earlier one.
            string[] values = pair.Split (new char[]{'|'}, 2);
            if (values == null || values.Length == 0)
                continue;

            if (values.Length == 2)
            {
                string key = values[0];
                string value = values[1];
                if (ms_Dictionary.ContainsKey (key))
                    ms_Dictionary[key] = value;
                else
                    ms_Dictionary.Add (key, value);
            }
        }
    }

    public static void Save ()
    {
        EnsureInitialized();

        String path = AssetCacheManager.GetSaveFile();
		
        // The path must contain '/', or LastIndexOf returns -1 and Remove throws. The folder
        // string becomes the PlayerPrefs key below.
        string folder = path.Remove(path.LastIndexOf('/'));

        // Keys must not contain '|', and neither keys nor values may contain '\r', or Load splits
        // them differently.
        string normalString = string.Empty;
        foreach (KeyValuePair<string, string> pair in ms_Dictionary)
        {
            string key = pair.Key;
            string value = pair.Value;
            string line = key + '|' + value;
            normalString += line + '\r';
        }

        // An empty dictionary gives an empty string here, and Encrypt returns string.Empty rather
        // than null, so the save still proceeds.
        string cryptoString = Encrypt (normalString, SystemInfo.deviceUniqueIdentifier);
        if (cryptoString == null)
        {
            Debug.LogError("CryptoString == NULL, skipping save to prevent total data loss.");
            return;
        }
		
        SafeWrite.WriteResult result = SafeWrite.Write(path, cryptoString, true, true);
		// Disk-full and byte-write failures go to CGlobals.HandleDiskFull, and any other
		// non-success shows a popup named after the result. In every case, execution continues to
		// the PlayerPrefs copy.
		switch(result)
		{ 
			case SafeWrite.WriteResult.Success:
				break;
			case SafeWrite.WriteResult.DiskFull:
            case SafeWrite.WriteResult.ExceptionWriteBytes:
				CGlobals.HandleDiskFull(result.ToString());
				break;
			default:
				string error = result.ToString();
				PopupManager.SpawnError("fileWriteError", null, 2f, error);
				break;
		}

        // Keeps a copy of the ciphertext in PlayerPrefs, keyed by the folder path, whatever the
        // file write returned.
        PlayerPrefs.SetString (folder, cryptoString);
        PlayerPrefs.Save ();
    }

    public static bool HasKey (string key)
    {
        EnsureInitialized ();
        return ms_Dictionary.ContainsKey (key);
    }

    public static void DeleteKey (string key)
    {
        EnsureInitialized ();
        // Only the cache changes. The removal persists after the next Save.
        if (ms_Dictionary.ContainsKey (key))
            ms_Dictionary.Remove (key);
    }

    public static void DeleteAll ()
    {
        EnsureInitialized ();
        ms_Dictionary.Clear ();
        // Unlike DeleteKey, this writes the empty state at once.
        Save ();
    }

    #region Set
    /// <summary>
    /// Stores "True" or "False", which bool.TryParse reads back.
    /// </summary>
    public static void Set (string key, bool value)
    {
        EnsureInitialized ();
        if (ms_Dictionary.ContainsKey (key))
            ms_Dictionary[key] = value.ToString ();
        else
            ms_Dictionary.Add (key, value.ToString ());
    }
    public static void Set (string key, int value)
    {
        EnsureInitialized ();
        if (ms_Dictionary.ContainsKey (key))
            ms_Dictionary[key] = value.ToString ();
        else
            ms_Dictionary.Add (key, value.ToString ());
    }
    public static void Set (string key, float value)
    {
        EnsureInitialized ();
        if (ms_Dictionary.ContainsKey (key))
            ms_Dictionary[key] = value.ToString ();
        else
            ms_Dictionary.Add (key, value.ToString ());
    }
    public static void Set (string key, double value)
    {
        EnsureInitialized ();
        if (ms_Dictionary.ContainsKey (key))
            ms_Dictionary[key] = value.ToString ();
        else
            ms_Dictionary.Add (key, value.ToString ());
    }
    public static void Set(string key, byte value)
    {
        EnsureInitialized();
        if (ms_Dictionary.ContainsKey(key))
            ms_Dictionary[key] = value.ToString();
        else
            ms_Dictionary.Add(key, value.ToString());
    }
	/// <summary>
	/// A null value is stored as is, so Get(key, "x") later returns null, not "x".
	/// </summary>
	public static void Set (string key, string value)
    {
        EnsureInitialized ();
        if (ms_Dictionary.ContainsKey (key))
            ms_Dictionary[key] = value;
        else
            ms_Dictionary.Add (key, value);
    }
    #endregion

    #region Get
    public static bool Get (string key, bool defaultValue = false)
    {
        EnsureInitialized ();
        bool temp;
        // If "abc" is stored under the key, parsing fails and the default is returned.
        if (ms_Dictionary.ContainsKey (key) && bool.TryParse(ms_Dictionary[key], out temp))
            return temp;
        return defaultValue;
    }
    public static int Get (string key, int defaultValue = 0)
    {
        EnsureInitialized ();
        int temp;
        if (ms_Dictionary.ContainsKey (key) && int.TryParse(ms_Dictionary[key], out temp))
            return temp;
        return defaultValue;
    }
    public static float Get (string key, float defaultValue = 0f)
    {
        EnsureInitialized ();
        float temp;
        if (ms_Dictionary.ContainsKey (key) && float.TryParse(ms_Dictionary[key], out temp))
            return temp;
        return defaultValue;
    }
    public static double Get (string key, double defaultValue = 0d)
    {
        EnsureInitialized ();
        double temp;
        if (ms_Dictionary.ContainsKey (key) && double.TryParse(ms_Dictionary[key], out temp))
            return temp;
        return defaultValue;
    }
    public static byte Get(string key, byte defaultValue = 0)
    {
        EnsureInitialized();
		byte temp;
		if (ms_Dictionary.ContainsKey(key) && byte.TryParse( ms_Dictionary[key], out temp))
            return temp;
        return defaultValue;
	}
	/// <summary>
	/// Returns the raw string even if it was stored by another overload, e.g. Set(k, 3) then Get(k,
	/// "") gives "3".
	/// </summary>
	public static string Get (string key, string defaultValue = null)
    {
        EnsureInitialized ();
        if (ms_Dictionary.ContainsKey (key))
            return ms_Dictionary[key];
        return defaultValue;
    }
    #endregion

    /// <summary>
    /// Encrypt the given text and return a base64-encoded result
    /// string ON Success or null if encryption error was encountered.  Requires
    /// a password for security.
    /// </summary>
    public static string Encrypt(string plainText, string password)
    {
        // Empty input returns without deriving a key, so nothing is written but the empty string.
        if (string.IsNullOrEmpty(plainText))
        {
            return string.Empty;
        }

        if (string.IsNullOrEmpty(password))
        {
            Debug.LogError("SecurePrefs.Encrypt() -> No password provided to DES encryptor!");
            return null;
        }

        try
        {
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            // A fresh random IV per call also serves as the PBKDF2 salt, so the same text encrypts
            // differently each time.
            des.GenerateIV();
            Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(password, des.IV, KEY_INTERATIONS);
            // 8 bytes is the DES key size.
            byte[] key = pdb.GetBytes(8); // Match key length to DES key length

            using (MemoryStream memoryStream = new MemoryStream())
            using (CryptoStream cryptoStream = new CryptoStream(memoryStream, des.CreateEncryptor(key, des.IV), CryptoStreamMode.Write))
            {
                // The IV goes into the underlying stream ahead of any ciphertext, so the output is
                // the 8 IV bytes followed by the encrypted data.
                memoryStream.Write(des.IV, 0, des.IV.Length);
                byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
                cryptoStream.Write(plainBytes, 0, plainBytes.Length);
                // Writes the padded final block before ToArray reads the buffer.
                cryptoStream.FlushFinalBlock();
                return Convert.ToBase64String(memoryStream.ToArray());
            }
        }
        catch(Exception e)
        {
            Debug.LogError("SecurePrefs.Encrypt() -> Exception caught while attempting to encrypt text string: " + e.Message + "\n" + e.StackTrace);
            return null;
        }
    }

    public static string Decrypt(string cipherText, string password)
    {
        if (string.IsNullOrEmpty(cipherText))
        {
            return string.Empty;
        }

        if (string.IsNullOrEmpty(password))
        {
            Debug.LogError("SecurePrefs.Decrypt() -> No password provided to DES decryptor!");
            return null;
        }

        try
        {
            byte[] encryptedData = Convert.FromBase64String(cipherText);
            using (MemoryStream memoryStream = new MemoryStream(encryptedData))
            {
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                byte[] iv = new byte[8];
                // Consumes the 8 IV bytes that Encrypt prepended, leaving the stream positioned at
                // the ciphertext.
                memoryStream.Read(iv, 0, iv.Length);

                // The same password, salt and iteration count reproduce Encrypt's key. A different
                // device identifier derives a different key, and decryption then usually throws
                // and yields null.
                Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(password, iv, KEY_INTERATIONS);
                byte[] key = pdb.GetBytes(8); // Match key length to DES key length

                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, des.CreateDecryptor(key, iv), CryptoStreamMode.Read))
                using (StreamReader streamReader = new StreamReader(cryptoStream))
                {
                    // StreamReader defaults to UTF-8, matching the encoding Encrypt used.
                    return streamReader.ReadToEnd();
                }
            }
        }
        catch (Exception e)
        {
            // Any failure, including malformed base64, returns null, which Load treats as an
            // unreadable file.
            Debug.LogError("SecurePrefs.Decrypt() -> Exception caught while attempting to encrypt text string: " + e.Message + "\n" + e.StackTrace);
            return null;
        }
    }
}
