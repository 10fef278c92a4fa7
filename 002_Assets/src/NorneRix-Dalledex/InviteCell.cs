/*
 * Sends a localized Facebook app request when user preferences allow it.
 */
using UnityEngine;

public class InviteCell : MonoBehaviour
{
	public void fbAppRequest()
	{
		if(UserPreferences.FBCapable)
		{
			FacebookManager.SendAppRequest(Localization.Get("appRequestMessage"), string.Empty, Localization.Get("appRequestTitle"));
		}
	}
}
