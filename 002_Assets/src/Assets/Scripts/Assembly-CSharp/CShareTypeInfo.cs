/*
 * Describes one share option, either one of two built-in ones or one built from server JSON, and
 * carries it out. The JSON constructor turns the fields into an ActionType. HandleShare dispatches
 * on that type to Facebook, the clipboard or an opened URL, then logs an analytics event named
 * after NameKey.
 */
using System;
using UnityEngine;

public class CShareTypeInfo
{
    public enum ActionType
    {
        Client_FB = 0,
        Client_Copy,
        OpenURL,

        Max,
        Nil = -1
    }

    /// <summary>
    /// Built through the private constructor, so m_Encode keeps its default false and the message
    /// is put into "{0}" unescaped.
    /// </summary>
    public static readonly CShareTypeInfo SMS = new CShareTypeInfo { NameKey = "notifMessageLink", IconURL = "/share/icon_sms.png", Action = CShareTypeInfo.ActionType.OpenURL, m_OpenURL = "sms:&body={0}" };
    public static readonly CShareTypeInfo CopyLink = new CShareTypeInfo { NameKey = "notifCopyLink", IconURL = "/share/icon_copy.png", Action = CShareTypeInfo.ActionType.Client_Copy, m_OpenURL = null, AutoCopy = true };

    // this is non-public to prevent pollution of our defined types
    private CShareTypeInfo()
    {
        Action = CShareTypeInfo.ActionType.Nil;
    }

	public CShareTypeInfo(JSONObject json)
	{
        NameKey = json.Get("name", string.Empty);
        IconURL = json.Get("url", string.Empty);
		// A "client" field takes precedence over "openUrl"; the action is then picked from the
		// name text, matching only "facebook"/"Facebook" or "copy"/"Copy".
		if (json.HasField("client"))
		{
            if (NameKey.Contains("facebook") || NameKey.Contains("Facebook"))
            {
			    Action = CShareTypeInfo.ActionType.Client_FB;
            }
            else if (NameKey.Contains("copy") || NameKey.Contains("Copy"))
            {
                Action = CShareTypeInfo.ActionType.Client_Copy;
            }
            
            else
            {
                Action = CShareTypeInfo.ActionType.Nil;
            }
		}
		else if (json.HasField("openUrl"))
		{
			m_OpenURL = json.Get("openUrl", string.Empty);
            AutoCopy = json.Get("autoCopy", false);
            // Escaping is on unless the JSON sets "encode" to false.
            m_Encode = json.Get("encode",true);
			Action = CShareTypeInfo.ActionType.OpenURL;
		}
		else
		{   Action = CShareTypeInfo.ActionType.Nil;	}
	}

    public string Name { get { return Localization.Get(NameKey); } }
    public string NameKey { get; private set; }
    public string IconURL { get; private set; }

    public void GetIcon(Callback<Texture2D> iconCB)
    {
        if (string.IsNullOrEmpty(IconURL))
        {	iconCB(null);	return;	}

        AssetCacheManager.DownloadAndCacheImage(IconURL, iconCB);
    }

    public ActionType Action { get; private set; }
    public bool AutoCopy { get; private set; }
    private string m_OpenURL;
    private bool m_Encode;

    public void HandleShare(string shareMessage, string shareUrl, Callback<bool> success = null)
    {
        try
        {
            // For Nil or any other unhandled type, success is never called.
            switch (Action)
            {
                case ActionType.Client_FB:
                    if (UserPreferences.FBCapable)
                    {
                        Debug.Log("Initializing Facebook Share");
                        FacebookManager.ShareLink(shareUrl, success);
                    }
                    else if (success != null)
                    {   success(false);  }
                    break;
                case ActionType.Client_Copy:
                    Debug.Log("Copying Link to Pasteboard");
                    // Copies the message text, not shareUrl.
                    UniPasteBoard.SetClipBoardString(shareMessage);
                    if (success != null)
                    {   success(true);  }
                    break;
                case ActionType.OpenURL:
                    
                    // The clipboard gets the message before it is escaped below.
                    if (AutoCopy == true)
                    {   
                        // make sure the link is in the clipboard
                        UniPasteBoard.SetClipBoardString(shareMessage);
                    }

                    if (m_Encode)
                    {	shareMessage = Uri.EscapeDataString(shareMessage);	}
                    
                    // Example: template "sms:&body={0}" with message "hi you" gives
                    // "sms:&body=hi%20you" when encoding is on; a template without "{0}" is opened
                    // as it stands.
                    string shareURL = (m_OpenURL.Contains("{0}"))? String.Format(m_OpenURL, shareMessage) : m_OpenURL;
                    Debug.Log("Opening URL \"" + shareURL + "\"");
                    AndroidSocialBridge.Share(shareURL, success);
                    break;
                default:
                    Debug.LogWarning("User tapped unhandled action type \"" + Action + "\" for \"" + Name + "\"");
                    break;
            }

			// Logged after any branch, including Nil, but skipped when a branch throws; the
			// exception is then logged and success is not called.
			AnalyticsManager.LogEvent("FRIENDQUEST.SHARE." + NameKey);
        }
        catch (Exception ex)
        {
            Debug.LogError("Exception " + ex + " caught while attempting to share challenge link: " + ex.Message);
        }
    }
}
