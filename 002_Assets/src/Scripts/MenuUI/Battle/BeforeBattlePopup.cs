/*
 * Rating prompt popup. Initialize sets up the base popup and shows one of two title objects
 * depending on the language. Each of the three buttons clears the "need_rate" preference and logs
 * a RATING analytics event with its selection. Rate and Never also post user.setReviewed and close
 * only inside that request's callback, while Later closes at once.
 */
using UnityEngine;

public class RatingPromptPopup : PopupBase
{
	public GameObject Title;
	public GameObject SecondaryTitle;
	
    public void Initialize(Callback onFinish)
	{
		this.Initialize(false, onFinish);

        SetTitle();
	}

    public void SetTitle()
	{
        // Any language other than the supported English entry shows SecondaryTitle in place of
        // Title.
        if (Localization.language != Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.ENGLISH])
        {
            Title.SetActive(false);
            SecondaryTitle.SetActive(true);
        }
        else
        {
            Title.SetActive(true);
            SecondaryTitle.SetActive(false);
        }
	}

	public void RateClicked()
	{
        // The close waits for the server reply, but the store page opens and the preference is
        // cleared straight away, before that reply arrives.
        NetworkManager.WriteHTTP("user.setReviewed", new JSONObject(), delegate(NetworkException ex, JSONObject json)
		{
            this.Close();
		}, "POST", null);
        Application.OpenURL(ConfigData.AndroidStore);
        PlayerPrefs.SetInt("need_rate", 0);

        AnalyticsManager.LogEvent("RATING", new System.Collections.Generic.Dictionary<string, object> { { "selection", "rate" } });
	}

    public void LaterClicked()
    {
        PlayerPrefs.SetInt("need_rate", 0);
        AnalyticsManager.LogEvent("RATING", new System.Collections.Generic.Dictionary<string, object> { { "selection", "later" } });
        Close();
    }

    public void NeverClicked()
    {
        NetworkManager.WriteHTTP("user.setReviewed", new JSONObject(), delegate(NetworkException ex, JSONObject json)
        {
            Close();
        }, "POST", null);

        // Only this choice sets never_rate. The callback closes whether or not ex is set, so a
        // failed request still dismisses the popup.
        PlayerPrefs.SetInt("never_rate", 1);
        PlayerPrefs.SetInt("need_rate", 0);
        AnalyticsManager.LogEvent("RATING", new System.Collections.Generic.Dictionary<string, object> { { "selection", "never" } });
    }
}
