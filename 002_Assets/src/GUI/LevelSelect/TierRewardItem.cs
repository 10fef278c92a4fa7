/*
 * Sets up one reward tile for a tier. Initialize shows the widget for the given reward kind and
 * either fills its label or starts an image download whose callback sets the sprite later, so
 * images appear only once the download finishes. AddPlanet clones the planet widget and anchors
 * the copy beside the original, and SetStars lights the first few star markers.
 */
using UnityEngine;

public class TierRewardItem : CBaseComponent
{
	public TierRewardType TierReward;
	public UI2DSprite DarbleReward;
	public UI2DSprite CubeSprite;
	public UILabel CurrencyLabel;
	public UI2DSprite PlanetUnlockReward;
	public UI2DSprite PodReward;
	public UILabel PodLabel;
	public Transform StarContainer;
	public int NumStars = 1;

	private readonly Color UnachievedColor = new Color(0.5f, 0.5f, 0.5f, 1);

	public enum TierRewardType
	{
		Cyvavel = 0,
		Cubes,
		Pod,
		Planet
	}

	/// <summary>
	/// What otherInfo must be depends on rewardType: a GachaData for Pod, a URL string for Planet,
	/// and unused for Cyvavel and Cubes. Quantity is read only by the two currency kinds.
	/// </summary>
	public void Initialize(TierRewardType rewardType, object otherInfo, int quantity = 0)
	{
		switch (rewardType)
		{
			case TierRewardType.Cyvavel:
			{
				DarbleReward.cachedGameObject.SetActive(true);
				CurrencyLabel.text = quantity.ToString();
				break;
			}
			case TierRewardType.Cubes:
			{
				// Cubes reuses the currency widget and its label, but clears that widget's sprite
				// so the separately shown CubeSprite is the image seen.
				DarbleReward.sprite2D = null;
				CubeSprite.cachedGameObject.SetActive(true);
				DarbleReward.cachedGameObject.SetActive(true);
				CurrencyLabel.text = quantity.ToString();
				break;
			}
			case TierRewardType.Pod:
			{
				PodReward.cachedGameObject.SetActive(true);

				GachaData gachaData = otherInfo as GachaData;

				if (gachaData != null)
				{
					gachaData.GetPod(delegate (Texture2D pod)
					{
						if (pod == null)
						{
							Debug.LogWarning("tex downloaded for podUrl is null!");
							return;
						}

						// PodReward is checked again inside the callback because the download can
						// finish after this tile has been destroyed.
						if (PodReward != null)
						{
							PodReward.sprite2D = Sprite.Create(pod, new Rect(0, 0, pod.width, pod.height),
								new Vector2(pod.width / 2f, pod.height / 2f));
						}
					});

					// Every space becomes a line break, so a two-word gacha name shows as two
					// lines.
					PodLabel.text = gachaData.Name.Replace(' ', '\n');
				}
				else
				{
					Debug.LogError("Could not cast otherInfo to GachaData!");
				}


				break;
			}
			case TierRewardType.Planet:
			{
				PlanetUnlockReward.cachedGameObject.SetActive(true);

				if (otherInfo != null)
				{
					string texURL = otherInfo as string;

					if (texURL != null)
					{
						AssetCacheManager.DownloadAndCacheImage(texURL, delegate (Texture2D tex)
						{
							if (tex != null)
							{
								PlanetUnlockReward.sprite2D = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
									new Vector2(tex.width / 2f, tex.height / 2f));
							}
							else
								Debug.LogError("Texture from " + texURL + " is null!");
						});
					}
					else
					{
						Debug.LogError("Could not cast otherInfo to string!");
					}
				}
				break;
			}
		}
	}

	/// <summary>
	/// The clone copies the current planet widget, so it shows the first planet's image until its
	/// own texture arrives. It is still set up and anchored when texURL is empty.
	/// </summary>
	public void AddPlanet(string texURL)
	{
		//clone the planet sprite so we have a second one to display
		GameObject planet = Object.Instantiate(PlanetUnlockReward.cachedGameObject);
		UI2DSprite newPlanetSprite = planet.GetComponent<UI2DSprite>();

		newPlanetSprite.cachedTransform.SetParent(PlanetUnlockReward.cachedTransform.parent);
		newPlanetSprite.cachedTransform.localScale = Vector3.one;
		if (!string.IsNullOrEmpty(texURL))
			AssetCacheManager.DownloadAndCacheImage(texURL, tex =>
			{
				if (tex != null)
				{
					newPlanetSprite.sprite2D = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
						new Vector2(tex.width / 2f, tex.height / 2f));
				}
				else
					Debug.LogError("Texture from " + texURL + " is null!");
			});
		else
			Debug.LogError("texURL is null!");
		newPlanetSprite.keepAspectRatio = UIWidget.AspectRatioSource.Free;

		//set the anchors so its placed to the left of the first planet
		newPlanetSprite.leftAnchor.target = newPlanetSprite.rightAnchor.target = newPlanetSprite.bottomAnchor.target = newPlanetSprite.topAnchor.target = PlanetUnlockReward.cachedTransform;

		// Left edge = target's left edge minus its width, right edge = target's left edge, top and
		// bottom = target's. With an 80-wide original, the copy spans -80..0 relative to it: same
		// size, directly to its left.
		newPlanetSprite.leftAnchor.Set(0, -PlanetUnlockReward.width);
		newPlanetSprite.rightAnchor.Set(0, 0);
		newPlanetSprite.bottomAnchor.Set(0, 0);
		newPlanetSprite.topAnchor.Set(1, 0);
	}

	/// <summary>
	/// StarContainer needs at least NumStars children, each with a first child. With NumStars 3 and
	/// stars 2, markers 0 and 1 light and 2 goes dark; any stars value of NumStars or more lights
	/// them all.
	/// </summary>
	public void SetStars(int stars)
	{
		for (int i = 0; i < NumStars; i++)
		{
			StarContainer.GetChild(i).GetChild(0).gameObject.SetActive(i < stars);
		}
	}
}
