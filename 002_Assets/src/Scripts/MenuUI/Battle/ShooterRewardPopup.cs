/*
 * Reward popup for a shooter the player received. Initialize resolves the ShooterData, fills the
 * name and special labels, lights the stat bar sprites and loads the 3D model, which plays its
 * transform once the popup is active. The model toggles between idle and transformed on a tap, or
 * automatically one second after loading, and mAnimating and mLerping block taps mid-change.
 * Dragging spins the model. OkayPressed just closes. EquipPressed equips an instance of this
 * shooter and, after the server replies, closes and schedules the inventory scene load.
 */
using UnityEngine;
using System.Collections;

public class ShooterRewardPopup : PopupBase
{
	public UILabel	TitleLabel;

	[Space(10)]
	public UILabel	ShooterNameLabel;
	public UILabel	SpecialNameLabel;

	[Space(10)]
	public UILabel	OkLabel;

	public TweenAlpha	AlphaBG;
	public float RotationSensitivity = 1f;
	
	public OpenShooterRender	ShooterRender;
	public UI2DSprite[]			Charges;
	public UI2DSprite[]			Mass;
	public UI2DSprite[]			Speed;

	private ShooterStagingInfo	mStaging;
	/// <summary>
	/// Lift applied to the model on load, and undone or reapplied by each tap toggle.
	/// </summary>
	private Vector3				mBallOffset		= new Vector3 (0f, 0.5f, 0f);
	private bool				mAnimating;
	private bool				mLerping;
	
    private ShooterData m_Data;

	private bool openFirst = true;
	
	private readonly Color32 ChargesOnColor				= new Color32(133, 255, 188, 255);
	private readonly Color32 MassOnColor				= new Color32(133, 200, 255, 255);
	private readonly Color32 SpeedOnColor				= new Color32(135, 133, 255, 255);
	private readonly Color32 SpeedChargeMassOffColor	= new Color32(114, 114, 114, 255);

    private static System.Action onInventoryLoadFinished;
    
	public virtual void Initialize (string shooterId /* this is a shooter item id*/, Callback onFinish = null)
	{
		this.Initialize (false, onFinish);
		this.CanDismiss = false;
		
        m_Data = ShooterData.GetShooterFromID(shooterId);

        // An unknown id logs an error and closes before labels, render or stat bars are touched.
        if (m_Data == null)
        {
            Debug.LogError("Invalid shooterId of \"" + shooterId + "\" in ShooterPurchasedPopup.");
            base.Close();
            return;
        }

		if (this.ShooterNameLabel != null)
		{
            this.ShooterNameLabel.text = m_Data.Name;
		}
		if (this.SpecialNameLabel != null)
		{
            // A SpecialIndex outside 0 to SpecialList.Count - 1 shows "N/A".
            this.SpecialNameLabel.text = (m_Data.SpecialIndex >= 0 && m_Data.SpecialIndex < Special.SpecialList.Count)
                                       ? Localization.Get(Special.SpecialList[m_Data.SpecialIndex].Name)
                                       : "N/A";
		}
		
		if (this.ShooterRender != null)
		{
            this.ShooterRender.ShooterItemID = shooterId;
			this.ShooterRender.StartingAnim = "Transform";
			this.ShooterRender.StartingAnimDelay = 0f;
			// Runs once the model has loaded. mStaging is set only here, so taps do nothing before
			// this point.
			this.ShooterRender.Initialize(delegate()
				{
                    if (ShooterData.GetShooterFromID(shooterId).IsFace)
                    {
                        // Face shooters get the user's picture applied as a special texture.
                        ShooterLoader.ApplySpecialTexture(this.ShooterRender.GetOpenModel, User.Me.Picture);
                    }
					
					CoroutineSlave.Begin (WaitAndTransform ());
					
					this.mStaging = this.ShooterRender.GetOpenModel.GetComponent <ShooterStagingInfo>();	
					this.ShooterRender.GetOpenModel.transform.localPosition = this.mBallOffset;
                    CoroutineSlave.Begin(OnOpenFirst());
                });
		}
		
		this.UpdateCharges();
		this.UpdateMass();
		this.UpdateSpeed();
	}
	
	private IEnumerator WaitAndTransform ()
	{
		// Waits frame by frame for the popup to become active, and stops if it is destroyed
		// meanwhile.
		while (this != null && this.gameObject != null && !this.gameObject.activeInHierarchy)
			yield return null;
		
		if (this == null || this.gameObject == null)
			yield break;
		
		if (this.ShooterRender != null)
		{
			OpenShooterController	controller = this.ShooterRender.GetModelController;
			if (controller != null)
				controller.PlayTransform (null, true);
		}
	}
	
	private void UpdateCharges ()
	{
		if (this.Charges == null)
			return;
		for (int i = 0; i < this.Charges.Length; ++i)
		{
			UI2DSprite	spro		= this.Charges[i];
			Color32		onOffColor	= this.SpeedChargeMassOffColor;
			// Lit when the index is below the count: ChargesAvailable 3 with four sprites lights 0
			// to 2 and greys 3.
			if (this.m_Data != null && i < this.m_Data.ChargesAvailable)
				onOffColor = this.ChargesOnColor;
			spro.color = onOffColor;
		}
	}
	
	private void UpdateMass ()
	{
		if (this.Mass == null)
			return;
		for (int i = 0; i < this.Mass.Length; ++i)
		{
			UI2DSprite	spro		= this.Mass[i];
			Color32		onOffColor	= this.SpeedChargeMassOffColor;
			// Same lit-below-count rule with GetMassDisplayVal.
			if (this.m_Data != null && i < this.m_Data.GetMassDisplayVal)
				onOffColor = this.MassOnColor;
			spro.color = onOffColor;
		}
	}
	
	private void UpdateSpeed ()
	{
		if (this.Speed == null)
			return;
		for (int i = 0; i < this.Speed.Length; ++i)
		{
			UI2DSprite	spro		= this.Speed[i];
			Color32		onOffColor	= this.SpeedChargeMassOffColor;
			// Same rule with GetSpeedDisplayVal.
			if (this.m_Data != null && i < this.m_Data.GetSpeedDisplayVal)
				onOffColor = this.SpeedOnColor;
			spro.color = onOffColor;
		}
	}
	
	private IEnumerator DelayEndAnimating ()
	{
		// Taps stay blocked for 0.17 seconds past the animation's finish callback.
		yield return new WaitForSeconds (0.17f);
		this.mAnimating = false;
	}
	
	public void OnShooterTapped ()
	{
		// Cleared before the guard, so even an ignored tap cancels the automatic tap.
		this.openFirst = false;
		if (this.mStaging == null || this.ShooterRender == null || this.ShooterRender.GetModelController == null || this.mAnimating || this.mLerping)
			return;
		
		this.mAnimating = true;
		
		// From idle it plays the transform and tweens over one second to the controller position
		// minus PurchasedPopupOffset plus mBallOffset. mLerping stays true until that tween ends.
		if (this.ShooterRender.GetModelController.IsInIdle)
		{
			this.ShooterRender.GetModelController.PlayTransform(delegate()
			                                   {
				this.StartCoroutine(this.DelayEndAnimating());
			}, false);
			
			Vector3	dest = this.ShooterRender.GetModelController.transform.localPosition;
			dest -= this.mStaging.PurchasedPopupOffset;
			dest += this.mBallOffset;
			
			this.mLerping = true;
			TweenPosition tw = TweenPosition.Begin(this.ShooterRender.GetOpenModel, 1f, dest);
			tw.SetOnFinished(delegate()
			                 {
				this.mLerping = false;
			});
		}
		else
		{
			// From the transformed state it reverses, shifting by the staging offset in the other
			// direction and removing mBallOffset.
			this.ShooterRender.GetModelController.PlayReverseTransform(delegate()
			                                          {
				this.StartCoroutine(this.DelayEndAnimating());
			});
			
			Vector3	dest = this.ShooterRender.GetModelController.transform.localPosition;
			dest += this.mStaging.PurchasedPopupOffset;
			dest -= this.mBallOffset;
			
			this.mLerping = true;
			TweenPosition tw = TweenPosition.Begin(this.ShooterRender.GetOpenModel, 1f, dest);
			tw.SetOnFinished(delegate()
			                 {
				this.mLerping = false;
			});
			
		}
	}
	
    public IEnumerator OnOpenFirst()
    {
        // After one second it performs the tap toggle itself, unless the user has already tapped.
        yield return new WaitForSeconds(1);
        if (openFirst)
        {
            OnShooterTapped();
        }
        yield return null;
    }
    public void OkayPressed()
    {
        Close();
    }
    public void EquipPressed()
    {
        // Equips the instance of this shooter's item id that LowestCooldownInstance returns.
        User.SetEquippedShooters(User.Me.LowestCooldownInstance(this.m_Data.ItemId), delegate(NetworkException ex, JSONObject res)
        {
            // A server error is passed to HandleUnrecoverableError, but the popup still closes and
            // the scene load is still scheduled.
            if (ex != null)
                CGlobals.HandleUnrecoverableError(null);
            
            Close();
            // InventoryNew is loaded through LevelTransitionManager after the delay, once Close
            // has already been called.
            CoroutineSlave.Delay(delegate()
                                 {
                Singleton<LevelTransitionManager>.Instance.LoadScene("InventoryNew", true, true, null, true, true, true, true);
            }, 1);
        });
    }
	
    public void OnShooterDragged()
    {
        if (UIEventTrigger.currentValue == null)
            return;

        // A horizontal drag turns the model about Y by -delta.x times RotationSensitivity.
        Vector2 delta = (Vector2)UIEventTrigger.currentValue;
        this.ShooterRender.GetOpenModel.transform.Rotate(0, -delta.x * RotationSensitivity, 0);
    }
}
