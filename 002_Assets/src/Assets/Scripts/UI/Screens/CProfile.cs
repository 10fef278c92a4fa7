/*
 * Drives the profile screen. Start fills in the name, email, level, experience and lead shooter
 * view, then asks for fresh battle stats, and its callback fills the stat labels. Renaming goes
 * through the name input, which sends user.setName and then either adopts the name the server
 * returns or rolls back to the last confirmed one. Update turns the shooter model slowly, the
 * player can spin it by dragging between OnHold and OnRelease, and OnTransformPressed switches it
 * between forms, with mLerping and Transforming blocking new presses meanwhile.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

public sealed class CProfile : MonoBehaviour 
{
	public UILabel UserName;
	public UILabel EmailLabel;
	public PlayerGameIcon UserPortrait;
	public UIInput UserNameInput;
	public BoxCollider UserNameCollider;
	public BoxCollider UserNameInputCollider;
	public UI2DSprite EditIcon;
	public UILabel WinLossLabel;
	public UILabel WinPercentLabel;
	public UILabel WinStreakLabel;
	public UILabel ShootersTakenLabel;
	public UILabel LocalBattleCountLabel;
	public UILabel LevelLabel;
	public UILabel ExpLabel;
	
	public UILabel GlobalRankingLabel;
	public UILabel CountryRankingLabel;
	public UILabel RegionRankingLabel;
	
	public OpenShooterRender ShooterRender;
	public UILabel ShooterNameLabel;

	public GameObject TransformLabel;
	public GameObject BuyButton;
	public UILabel engTitle;
	public GameObject otherLangTitle;

	/// <summary>
	/// tempName holds the edited text and prevName the last confirmed name. Submitting is skipped
	/// when the two match.
	/// </summary>
	private string tempName = string.Empty;
	private string prevName = string.Empty;
	/// <summary>
	/// Tint for the edit icon while the name is being edited.
	/// </summary>
	private readonly Color32 inputDisabledColor = new Color32(125, 125, 125, 255);

	//---/ Transform Shooter Action /---
	private bool mLerping = false;
	private bool Transforming = false;
	private bool stopRotating = false;
	private Vector2 startPos = Vector2.zero;

	public void Awake()
	{
		Singleton<LevelTransitionManager>.Instance.ShowLoadingPopup(string.Empty, .5f, null);
	}

	private void Start()
	{
		// Without an equipped shooter, the transform hint is swapped for a buy button.
		if (User.Me.EquippedShooter == null)
		{
			TransformLabel.SetActive(false);
			BuyButton.SetActive(true);
		}

		UserPortrait.SetPlayer(User.Me.PictURL);
		
		UserName.text = prevName = tempName = UserNameInput.value = User.Me.Name;
		UserNameInput.selectAllTextOnFocus = false;

		EmailLabel.text = User.Me.Email;
		
		LevelLabel.text = User.Me.Level.ToString();
		var totalExpForPrevLevel = User.Me.Exp - User.Me.LevelExpEarned; // total exp required to GET TO current level
		// For example, Exp 250, LevelExpEarned 50 and LevelExpNeeded 100 show 250/300.
		ExpLabel.text = User.Me.Exp + "/" + (totalExpForPrevLevel + User.Me.LevelExpNeeded); // equates to how much EXP you have / how much you need for the NEXT LEVEL

		User.Me.UpdateStats(() => 
		{
			var stats = User.Me.Stats;

			var battlesLost = stats.BattleCount - stats.BattleWins;
			// Max keeps the division off zero, and zero battles then show as 100%. With 7 wins out
			// of 10, the labels read "7 / 3" and 70%.
			var winRatio = (float)stats.BattleWins / Mathf.Max(stats.BattleCount, 1);
			if (stats.BattleCount == 0) {
				winRatio = 1f;
			}

			SetLabelText(WinLossLabel, stats.BattleCount > 0 ? stats.BattleWins + " / " + battlesLost : "0");
			SetLabelText(WinPercentLabel, (int)(winRatio*100) + "%");
			SetLabelText(WinStreakLabel, stats.BattleWinStreak.ToString());
			SetLabelText(ShootersTakenLabel, stats.KnockoutWins.ToString());
			SetLabelText(LocalBattleCountLabel, stats.BattleCount.ToString());
		});

		// fill out player shooter portrait
		var leadShooter = User.Me.GetLeadShooterInstance();
		if (leadShooter != null)
		{
			ShooterRender.ShooterItemID = leadShooter.ItemId;
			ShooterRender.Initialize();
			SetLabelText(ShooterNameLabel, leadShooter.Name);
		}
		
		if (UserPreferences.Lang == Constants.SUPPORTED_LANGUAGES[Constants.SUPPORTEDLANG.ENGLISH] || string.IsNullOrEmpty(UserPreferences.Lang))
		{
			engTitle.enabled = true;
			otherLangTitle.SetActive(false);
		}
		else
		{
			engTitle.enabled = false;
			otherLangTitle.SetActive(true);
		}
	}
	
	private void Update()
	{
		rotateCurrentShooter();
	}

	private void OnApplicationPause(bool pauseStatus)
	{
		if (!pauseStatus)
		{
			// Resuming from pause reloads the Profile scene.
			Singleton<LevelTransitionManager>.Instance.LoadScene("Profile", false, true, null, true, true, true, true);
		}
	}
	
	private IEnumerator OnTransformFinish()
	{
		yield return new WaitForSeconds(0.05f);
		Transforming = false;
	}
	
	/*
		Rotate shooter around its own axis
	 */
	private void rotateCurrentShooter()
	{
		if (!stopRotating && ShooterRender != null && ShooterRender.GetOpenModel != null)
		{
			// Turns the model 20 degrees per second around the world up axis through its own
			// position, unless a hold has set stopRotating.
			ShooterRender.GetOpenModel.transform.RotateAround(ShooterRender.GetOpenModel.transform.position, 
			                                                  Vector3.up, 
			                                                  20 * Time.deltaTime);
		}
	}
	
	private void SetLabelText(UILabel label, string text)
	{
		if (label == null)
		{
			return;
		}
		
		var localize = label.GetComponent<UILocalize>();
		if (localize != null)
		{
			localize.key = text;
			label.text = localize.key; // in case localization is turned off
		}
		else
		{
			label.text = text;
		}
	}
	
	private IEnumerator DelayEndAnimating()
	{
		// Clears Transforming shortly after a transform animation reports it is done, which allows
		// OnTransformPressed and drag rotation again.
		yield return new WaitForSeconds(0.17f);
		Transforming = false;
	}
	
	/*
		Handle position movement for transformation animation
	 */
	private IEnumerator LerpToPosition(Transform trans, Vector3 position)
	{
		mLerping = true;
		
		float progress = 0;
		Vector3 startPosn = trans.localPosition;
		// Progress grows by frame time, so the move takes about one second. If the transform is
		// destroyed partway through, the loop stops.
		while (progress < 1f)
		{
			if (trans != null)
			{
				trans.localPosition = Vector3.Lerp(startPosn, position, progress);
				yield return new WaitForEndOfFrame();
				progress += Time.deltaTime * 1;
			}
			else
			{
				break;
			}
		}
		
		if (trans != null)
		{
			// Snaps to the exact target, because the last lerp step can stop short of progress 1.
			trans.localPosition = position;
		}
		
		mLerping = false;
	}

	public void OnHomePressed()
	{
		Singleton<LevelTransitionManager>.Instance.PopScene();
	}
	
	public void OnInventoryPressed()
	{
		Singleton<LevelTransitionManager>.Instance.LoadScene("InventoryNew", true, false, null, false, true, true, true);
	}

	public void OnBuyPressed()
	{
		DataStore.Add("targetShop", "Shooters");
		Singleton<LevelTransitionManager>.Instance.LoadScene("Buy", true, false, null, false, true, true, false);
	}

	public void OnUserNameSubmit()
	{
		// The unchanged, failed and successful paths below each turn the colliders back on and
		// disable the input.
		UserNameInputCollider.enabled = false;
		
		if (tempName == prevName)
		{
			EditIcon.color = Color.white;
			UserNameCollider.enabled = UserNameInputCollider.enabled = true;
			UserNameInput.enabled = false;
			return;
		}
		
		var data = new JSONObject();
		data.AddField("oid", User.Me.Uid);
		data.AddField("name", tempName);
		
		NetworkManager.WriteHTTP("user.setName", data, (ex, response) => {
			if (ex != null)
			{
				// On failure, the label and the input roll back to prevName.
				UserName.text = prevName;
				UserNameInput.value = prevName;
				EditIcon.color = Color.white;
				UserNameCollider.enabled = UserNameInputCollider.enabled = true;
				UserNameInput.enabled = false;
				
				var errorTitle = ex.Code;
				PopupManager.SpawnError(ex.Message, errorCode:errorTitle);
				return;
			}
			
			if (response == null)
			{
				PopupManager.SpawnError("unrecoverableError", errorCode:"response == NULL");
				return;
			}
			
			// Uses the name the server sends back, falling back to User.Me.Name.
			var result = response.Get("name", User.Me.Name);
			
			// Each field is null-checked because the response can arrive after the screen's
			// components are gone.
			if (UserName != null)
			{
				UserName.text = result;
			}
			
			if (UserNameInput != null)
			{
				UserNameInput.value = result;
			}
			
			prevName = tempName = result;
			
			if (EditIcon != null)
			{
				EditIcon.color = Color.white;
			}
			
			if (UserNameCollider != null)
			{
				UserNameCollider.enabled = true;
			}
			
			if (UserNameInputCollider != null)
			{
				UserNameInputCollider.enabled = true;
			}
			
			if (UserNameInput != null)
			{
				UserNameInput.enabled = false;
			}
		});
	}
	
	public void OnUserNameInputChanged()
	{
		// Only trailing newlines, carriage returns and tabs are stripped. Spaces and leading
		// characters stay.
		tempName = UserNameInput.value.TrimEnd(new char[] { '\n', '\r', '\t' });
	}
	
	public void OnChangeUserNamePressed()
	{
		// Both colliders are switched off while editing so that the label and input get no further
		// presses. OnUserNameSubmit switches them back on.
		UserNameCollider.enabled = false;
		UserNameInput.enabled = true;
		UserNameInputCollider.enabled = false;
		UserNameInput.value = tempName;
		UserNameInput.cursorPosition = tempName.Length;
		
		EditIcon.color = inputDisabledColor;
	}
	
	public void OnTransformPressed()
	{
		if (User.Me.EquippedShooter == null)
		{
			return;
		}
		
		// A press is ignored while a lerp or a transform animation is running.
		if (!mLerping && !Transforming)
		{
			var localPos = new Vector3(0f, 0.5f, 0f);
			var thisModel = ShooterRender.GetModelController;
			
			if (thisModel == null)
			{
				return;
			}
			
			if (thisModel.IsInIdle)
			{
				// Leaving idle moves the model by minus its staging offset plus 0.5 up, and the
				// reverse branch adds the offset and subtracts 0.5. With offset (0,1,0), a model
				// at the origin goes to (0,-0.5,0) and back again.
				var targetPosition = thisModel.transform.localPosition;
				targetPosition -= thisModel.GetComponent<ShooterStagingInfo>().GetOffset();
				targetPosition += localPos;
				
				StartCoroutine(LerpToPosition(thisModel.transform, targetPosition));
				
				Transforming = true;
				ShooterRender.GetModelController.PlayTransform(() => StartCoroutine(DelayEndAnimating()), false);
			}
			else
			{
				var targetPosition = thisModel.transform.localPosition;
				targetPosition += thisModel.GetComponent<ShooterStagingInfo>().GetOffset();
				targetPosition -= localPos;
				
				StartCoroutine(LerpToPosition(thisModel.transform, targetPosition));
				
				Transforming = true;
				thisModel.PlayReverseTransform(() => StartCoroutine(DelayEndAnimating()));
			}
		}
	}
	
	public void OnHold()
	{
		stopRotating = true;
		startPos = UICamera.lastTouchPosition;
	}
	
	public void OnDrag()
	{
		if (!Transforming) 
		{
			if (ShooterRender.GetOpenModel != null) 
			{
				var directionVec = (Vector3)UICamera.lastTouchPosition;
				// Rotation follows horizontal touch movement since the last event. A 10 pixel move
				// over a 0.02 second frame gives -20*10*0.02 = -4 degrees about the model's own up
				// axis.
				float degreeChange = -20 * (directionVec.x - startPos.x);
				ShooterRender.GetOpenModel.transform.RotateAround(ShooterRender.GetOpenModel.transform.position, 
				                                                  ShooterRender.GetOpenModel.transform.up, 
				                                                  Time.deltaTime * degreeChange);
				// Resetting the start point makes each drag event rotate only by its own
				// increment.
				startPos = UICamera.lastTouchPosition;
			}
		}
	}
	
	public void OnRelease()
	{
		// Hands rotation back to rotateCurrentShooter.
		stopRotating = false;
	}
}
