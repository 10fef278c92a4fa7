using UnityEngine;

/// <summary>
/// The player's saved settings.
/// The account that registration and login keep (email, password, ids, session...) is kept
/// in SecurePrefs: encrypted, and per server, since SecurePrefs' file follows the build mode.
/// The device's settings (build mode, language, proxy, log view...) are kept in PlayerPrefs:
/// they are read before a server is chosen. Clear() forgets the account and keeps the settings.
/// </summary>
public static class UserPreferences
{
    private static readonly string[] ACCOUNT_KEYS =
    {
        "email", "password", "name", "oid", "userId", "session", "pict",
        "facebookId", "facebookAuth", "gameCenterId", "googlePlayId", "recoveryShown"
    };

    #region Account (SecurePrefs)
    public static string Email
    {
        get { return GetAccount("email"); }
        set { SetAccount("email", value); }
    }

    public static string Password
    {
        get { return GetAccount("password"); }
        set { SetAccount("password", value); }
    }

    public static string Name
    {
        get { return GetAccount("name"); }
        set { SetAccount("name", value); }
    }

    public static string Oid
    {
        get { return GetAccount("oid"); }
        set { SetAccount("oid", value); }
    }

    public static string UserId
    {
        get { return GetAccount("userId"); }
        set { SetAccount("userId", value); }
    }

    public static string Session
    {
        get { return GetAccount("session"); }
        set { SetAccount("session", value); }
    }

    public static string Pict
    {
        get { return GetAccount("pict"); }
        set { SetAccount("pict", value); }
    }

    public static string FacebookId
    {
        get { return GetAccount("facebookId"); }
        set { SetAccount("facebookId", value); }
    }

    public static string FacebookAuth
    {
        get { return GetAccount("facebookAuth"); }
        set { SetAccount("facebookAuth", value); }
    }

    public static string GameCenterId
    {
        get { return GetAccount("gameCenterId"); }
        set { SetAccount("gameCenterId", value); }
    }

    public static string GooglePlayId
    {
        get { return GetAccount("googlePlayId"); }
        set { SetAccount("googlePlayId", value); }
    }

    public static bool RecoveryShown
    {
        get { return SecurePrefs.Get("recoveryShown", false); }
        set
        {
            SecurePrefs.Set("recoveryShown", value);
            SecurePrefs.Save();
        }
    }
    #endregion

    #region Device settings (PlayerPrefs)
    public static string BuildMode
    {
        get { return PlayerPrefs.GetString("buildMode", string.Empty); }
        set { SetString("buildMode", value); }
    }

    public static bool AutoLogin
    {
        get { return GetBool("autoLogin", false); }
        set { SetBool("autoLogin", value); }
    }

    public static string Lang
    {
        get { return PlayerPrefs.GetString("lang", string.Empty); }
        set { SetString("lang", value); }
    }

    public static string Ip
    {
        get { return PlayerPrefs.GetString("ip", string.Empty); }
        set { SetString("ip", value); }
    }

    public static bool FBCapable
    {
        get { return GetBool("fbCapable", true); }
        set { SetBool("fbCapable", value); }
    }

    public static bool LocalEnabled
    {
        get { return GetBool("localEnabled", false); }
        set { SetBool("localEnabled", value); }
    }

    public static bool ProxyEnable
    {
        get { return GetBool("proxyEnable", false); }
        set { SetBool("proxyEnable", value); }
    }

    public static string ProxyHost
    {
        get { return PlayerPrefs.GetString("proxyHost", string.Empty); }
        set { SetString("proxyHost", value); }
    }

    public static string ProxyPort
    {
        get { return PlayerPrefs.GetString("proxyPort", string.Empty); }
        set { SetString("proxyPort", value); }
    }

    public static bool LogShowTimeEnable
    {
        get { return GetBool("logShowTime", true); }
        set { SetBool("logShowTime", value); }
    }

    public static bool LogShowFileEnable
    {
        get { return GetBool("logShowFile", true); }
        set { SetBool("logShowFile", value); }
    }

    public static bool LogShowMethodEnable
    {
        get { return GetBool("logShowMethod", true); }
        set { SetBool("logShowMethod", value); }
    }

    public static bool LogShowLineEnable
    {
        get { return GetBool("logShowLine", true); }
        set { SetBool("logShowLine", value); }
    }

    public static bool LogTruncateEnable
    {
        get { return GetBool("logTruncate", true); }
        set { SetBool("logTruncate", value); }
    }
    #endregion

    /// <summary>
    /// Forgets the account kept for this server (logout, failed auto login, cleared registration).
    /// </summary>
    public static void Clear()
    {
        foreach (string key in ACCOUNT_KEYS)
        {
            SecurePrefs.DeleteKey(key);
        }
        SecurePrefs.Save();

        Debug.Log("UserPreferences.Clear() --> account forgotten");
    }

    private static string GetAccount(string key)
    {
        return SecurePrefs.Get(key, string.Empty);
    }

    private static void SetAccount(string key, string value)
    {
        SecurePrefs.Set(key, value ?? string.Empty);
        SecurePrefs.Save();
    }

    private static bool GetBool(string key, bool defaultValue)
    {
        return PlayerPrefs.GetInt(key, defaultValue ? 1 : 0) != 0;
    }

    private static void SetBool(string key, bool value)
    {
        PlayerPrefs.SetInt(key, value ? 1 : 0);
        PlayerPrefs.Save();
    }

    private static void SetString(string key, string value)
    {
        PlayerPrefs.SetString(key, value ?? string.Empty);
        PlayerPrefs.Save();
    }
}
