/*
 * Turns an optional "popup" object in a server response into an on-screen toast, dialog, image
 * dialog, reward or error through PopupManager. NetworkManager.ProcessResponse passes each
 * response to SkimNetworkResponse after the config-reload check, which picks a handler from the
 * popup's "type". Each handler reads its fields with defaults, so missing text becomes an empty
 * string rather than an error.
 */
using UnityEngine;
using System.Collections.Generic;

public class NetworkPopupFilter
{
	public static void SkimNetworkResponse(JSONObject responseJson)
	{
		// Responses without "popup" pass through untouched; a popup with no "type" falls into the
		// dialog case, and unknown types are only logged.
		if (responseJson.HasField("popup"))
		{
			switch (responseJson["popup"].Get("type", "dialog"))
			{
				case "toast":
				case "Toast": ShowToast(responseJson["popup"]); break;
				
				case "generic":
				case "Generic":
				case "dialog":
				case "Dialog": ShowDialog(responseJson["popup"]); break;

				case "reward":
				case "Reward": ShowReward(responseJson["popup"]); break;
				
				case "error":
				case "Error": ShowError(responseJson["popup"]); break;

				default: Debug.LogWarning("Invalid network popup of found:\n " + responseJson["popup"]); break;
			}
		}
	}

	private static void ShowToast(JSONObject toastJson)
	{
		var title = toastJson.Get("title", string.Empty);
		var body = toastJson.Get("body", string.Empty);
		// The toast stays up for 2 seconds when the server sends no "time".
		var displayTime = toastJson.Get("time", 2f);

		PopupManager.SpawnToast(title, body, null, displayTime);
	}

	private static void ShowDialog(JSONObject dialogJson)
	{
		// An "image" field switches to the image path, whose download failure comes back here
		// without the field.
		if (dialogJson.HasField("image"))
			ShowDialogWithImage(dialogJson);
		else
		{
			var title = dialogJson.Get("title", string.Empty);
			var body = dialogJson.Get("body", string.Empty);
			var button = dialogJson.Get("button", string.Empty);

			PopupManager.SpawnDialog(title, body, new KeyValuePair<string, Callback>(button, null));
		}
	}

	private static void ShowDialogWithImage(JSONObject dialogJson)
	{
		var title = dialogJson.Get("title", string.Empty);
		var body = dialogJson.Get("body", string.Empty);
		var button = dialogJson.Get("button", string.Empty);
		var url = dialogJson.Get("image", string.Empty);

		AssetCacheManager.DownloadAndCacheImage(url, delegate (Texture2D tex2D)
		{
			if (tex2D == null)
			{
				Debug.LogWarning("Network popup failed to download image:\n" + dialogJson);
				// Removing "image" before calling ShowDialog again is what sends the retry to the
				// plain-dialog branch instead of downloading again; it also changes the JSON
				// object the caller passed in.
				dialogJson.RemoveField("image");

				ShowDialog(dialogJson);
			}
			else
			{
				// The sprite covers the whole texture, with its pivot at the bottom-left corner
				// (Vector2.zero).
				var sprite = Sprite.Create(tex2D, new Rect(0,0,tex2D.width, tex2D.height), Vector2.zero);
				PopupManager.SpawnImageDialog(title, body, sprite, new KeyValuePair<string, Callback>(button, null));
			}
		});
	}

	private static void ShowReward(JSONObject rewardJson)
	{
		var title = rewardJson.Get("title", string.Empty);
		var body = rewardJson.Get("body", string.Empty);
		var reward = rewardJson.Get("reward", string.Empty);
		var isFacebookReward = rewardJson.Get("isFacebookReward", false);

		if (string.IsNullOrEmpty(reward))
		{
			Debug.LogWarning("No \"reward\" provided for reward message.");
			return;
		}

		// The reward string has the form "kind:amount"; for example, "cubes:50" splits into
		// "cubes" and "50".
		var rewardSplit = reward.Split(':');

		Debug.Log(isFacebookReward);

		// Kinds other than premium and cubes go to the legacy reward popup with the parsed amount.
		// For premium or cubes, a bare "cubes" with no amount shows a bonus of 1.
		if (rewardSplit[0] != "premium" && rewardSplit[0] != "cubes")
		{
			//Legacy reward rewards, don't have a special callback
			PopupManager.SpawnDarbleReward(title, body, uint.Parse(rewardSplit[1]));
		}
		else
		{
			//Spawn the bonus popup (default amount of 1 if reward amount is not provided)
			PopupManager.SpawnBonusPopup(title, body, rewardSplit.Length > 1 ? uint.Parse(rewardSplit[1]) : 1, new KeyValuePair<string, Callback>(rewardSplit[0], null), null, 
																							cubeReward: true, isFacebookBonus: isFacebookReward);
		}
	}

	private static void ShowError(JSONObject errorJson)
	{
		var body = errorJson.Get("body", string.Empty);
		// An error popup defaults to a display time of 0 and an empty code; only a missing body
		// stops it from showing.
		var displayTime = errorJson.Get("time", 0.0f);
		var errorCode = errorJson.Get("code", string.Empty);

		//If the network popup doesn't have a body, can't display the error. Log a warning.
		if (string.IsNullOrEmpty(body))
		{
			Debug.LogWarning("No \"body\" provided for error message.");
			return;
		}

		PopupManager.SpawnError(body, null, displayTime, errorCode);
	}
}
