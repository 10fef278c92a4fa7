/*
 * Loads the flag sprite for one language item and switches the app language when an item is
 * clicked. Each click handler repeats the same steps for a fixed language: it stores the language
 * in UserPreferences.Lang, applies it to Localization, then sends User.UpdateLanguage the
 * localized value of the key "Flag". Because of that order, the value sent is read in the newly
 * applied language.
 */
using UnityEngine;

public class LangScrollItem : MonoBehaviour {

	public UI2DSprite FlagImage;

	/// <summary>
	/// Set per item; selects which SUPPORTED_LANGUAGES entry, and so which flag, this item shows.
	/// </summary>
	public Constants.SUPPORTEDLANG Language;

	// Use this for initialization
	void Awake()
	{
		// Performs the same lookup as CSettings.GetFlag, but keyed by this item's Language rather
		// than the stored preference. A missing mapping, shooter or sprite logs an error and
		// leaves the image unchanged. The sprite arrives through a callback, so it may be set
		// after Awake returns.
		if (Constants.LANGUAGE_SHOOTERS.ContainsKey(Constants.SUPPORTED_LANGUAGES[Language]))
		{
			ShooterData data = ShooterData.GetShooterFromID(Constants.LANGUAGE_SHOOTERS[Constants.SUPPORTED_LANGUAGES[Language]]);
			
			if (data != null)
			{
				data.GetClosedSprite(delegate(Sprite sprite) {
					if(sprite == null)
					{
						Debug.LogError("closed sprite returned from: " + data.ItemId + " is null!");
						return;
					}

					FlagImage.sprite2D = sprite;
				});
			}
			else
			{
				Debug.LogError("Could not find shooter with ID: " + Constants.LANGUAGE_SHOOTERS[Constants.SUPPORTED_LANGUAGES[Language]]);
			}
		}
		else
		{
			Debug.LogError("Could not find language: " + Constants.SUPPORTED_LANGUAGES[Language] + " in language shooter list!");
		}
	}
	
	/// <summary>
	/// Each handler hard-codes its target language and ignores the item's Language field.
	/// </summary>
	public void EnglishClick()
	{
		UserPreferences.Lang = Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.ENGLISH];
		Debug.Log(UserPreferences.Lang);
		// Localization must switch before the "Flag" lookup on the next line, or the value from
		// the previous language would be sent.
		Localization.language = UserPreferences.Lang;
		User.UpdateLanguage(Localization.Get("Flag"));
	}
	public void SpanishClick()
	{
		UserPreferences.Lang = Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.SPANISH];
		Debug.Log(UserPreferences.Lang);
		Localization.language = UserPreferences.Lang;
		User.UpdateLanguage(Localization.Get("Flag"));

	}
	public void FrenchClick()
	{
		UserPreferences.Lang = Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.FRENCH];
		Debug.Log(UserPreferences.Lang);
		Localization.language = UserPreferences.Lang;
		User.UpdateLanguage(Localization.Get("Flag"));
	}
	public void ItalianClick()
	{
		UserPreferences.Lang = Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.ITALIAN];
		Debug.Log(UserPreferences.Lang);
		Localization.language = UserPreferences.Lang;
		User.UpdateLanguage(Localization.Get("Flag"));
	}

	public void GermanClick()
	{
		UserPreferences.Lang = Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.GERMAN];
		Debug.Log(UserPreferences.Lang);
		Localization.language = UserPreferences.Lang;
		User.UpdateLanguage(Localization.Get("Flag"));
	}

	public void JapaneseClick()
	{
		UserPreferences.Lang = Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.JAPANESE];
		Debug.Log(UserPreferences.Lang);
		Localization.language = UserPreferences.Lang;
		User.UpdateLanguage(Localization.Get("Flag"));
	}

	public void RussianClick()
	{
		UserPreferences.Lang = Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.RUSSIAN];
		Debug.Log(UserPreferences.Lang);
		Localization.language = UserPreferences.Lang;
		User.UpdateLanguage(Localization.Get("Flag"));
	}
	public void TurkishClick()
	{
		UserPreferences.Lang = Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.TURKISH];
		Debug.Log(UserPreferences.Lang);
		Localization.language = UserPreferences.Lang;
		User.UpdateLanguage(Localization.Get("Flag"));
	}
	public void KoreanClick()
	{
		UserPreferences.Lang = Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.KOREAN];
		Debug.Log(UserPreferences.Lang);
		Localization.language = UserPreferences.Lang;
		User.UpdateLanguage(Localization.Get("Flag"));
	}
	public void ChineseClick()
	{
		UserPreferences.Lang = Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.CHINESE];
		Debug.Log(UserPreferences.Lang);
		Localization.language = UserPreferences.Lang;
		User.UpdateLanguage(Localization.Get("Flag"));
	}
	/// <summary>
	/// None of these handlers refreshes the settings screen. CSettings.vCloseLangSelectPopup picks
	/// up the new preference when the popup closes.
	/// </summary>
	public void ChineseTwainClick()
	{
		UserPreferences.Lang = Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.CHINESETAIWAN];
		Debug.Log(UserPreferences.Lang);
		Localization.language = UserPreferences.Lang;
		User.UpdateLanguage(Localization.Get("Flag"));
	}
}
