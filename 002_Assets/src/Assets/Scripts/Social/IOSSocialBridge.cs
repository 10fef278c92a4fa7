/*
 * Share answers false for a null or empty URL; otherwise it only logs an invite event with the
 * days since install, the platform, the URL and the sender id. ShareResult detaches itself from
 * the global social event, passes the result to the stored callback once and then clears that
 * callback.
 */
using UnityEngine;
using System.Collections.Generic;


public abstract class IOSSocialBridge
{
    static Callback<bool> m_ResultCB = null;
    static public void Share(string url, Callback<bool> result = null)
    {
        if (string.IsNullOrEmpty(url))
        {
            if (result != null)
                result(false);

            return;
        }

        AnalyticsManager.LogEvent("INVITE.SEND", new Dictionary<string, object>()
        {
            {"installLength", (System.DateTime.UtcNow - User.Me.InstallDate).TotalDays},
            {"platform", "IOS"},
            {"url", url},
            {"sender", User.Me.Uid},
        });
    }

    #region Native iOS Crap.

    static void ShareResult(bool success)
    {
        CGlobals.socialEventTriggeredEvent -= ShareResult;

        if (m_ResultCB != null)
        {
            m_ResultCB(success);
            m_ResultCB = null;
        }
    }

    #endregion
}
