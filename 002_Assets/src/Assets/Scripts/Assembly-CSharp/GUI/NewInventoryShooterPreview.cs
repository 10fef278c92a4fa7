/*
 * Shows the selected shooter's stats and a rotating 3D model, and lets the player spin the model
 * by dragging or tap it to play its transform animation. Setting PreviewShooter fills the labels
 * and pips, then fades the preview out. OnPreviewAlphaFinish handles the end of that fade: it
 * loads the new model and fades back in. From the setter until the model-load callback, m_Loading
 * stays true and the inventory toggles stay disabled, so other selections are ignored in between.
 * m_LoadedShooters records the ids loaded, and once it reaches UNLOAD_THRESHOLD it triggers a
 * material clear and an unused-asset unload before the next load.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class NewInventoryShooterPreview : CBaseComponent
{
    public SuperDescriptionWindow DescriptionWindow;
    [Header("<< Header Bar >>"), Space(5)]
    public UILabel NameLabel;
    public PipProgressBar ChargePips;
    public PipProgressBar MassPips;
    public PipProgressBar SpeedPips;
    public UILabel MaxCooldownLabel;

    [Header("<< Additional Data >> "), Space(5)]
    public UILabel SuperNameLabel;
    public UIButton SuperInfoButton;
    public UILabel StarPips;

	[Header("<< Preview Area >>"), Space(5)]
	public OpenShooterRender PreviewRenderer;
	public UITexture PreviewTexture;
	public TweenAlpha PreviewAlpha;

    private ShooterData m_PreviewShooter;
    private bool m_Animating;
    private bool m_Loading;

    // Exposed via Inspector =============================================================================
    public float AutoRotateSpeed = 15;
    public float ManualRotateSpeed = 0.5f;
    public float RepositionSpeed = 0.75f;
    /// <summary>
    /// Extra shift added on top of the staging offset when the model switches between its idle and
    /// transformed poses.
    /// </summary>
    private static readonly Vector3 BALL_OFFSET = new Vector3(0, 0.5f, 0);
    private const int UNLOAD_THRESHOLD = 5;
    /// <summary>
    /// Used only as a set of item ids loaded since the last unload; key and value are the same id.
    /// </summary>
    private Dictionary<string, string> m_LoadedShooters = new Dictionary<string, string>();
    /// <summary>
    /// Cleared while dragging so the auto-spin in Update doesn't fight manual rotation.
    /// </summary>
    private bool m_ShouldRotate = true;


    public ShooterData PreviewShooter
    {
        get
        {
            return m_PreviewShooter;
        }
        set
        {
            // Ignores the assignment while a load is running or when the same item is set again;
            // assigning null over null still runs the clearing path.
            if (m_Loading || (m_PreviewShooter != null && value != null && m_PreviewShooter.ItemId == value.ItemId))
			{
				return;
			}

            m_Loading = true;
            NewInventory.Instance.EnableDisableToggles(false);

            // Any animation lock is dropped, since the model it belonged to is about to be
            // replaced.
            m_Animating = false;
            m_PreviewShooter = value;

            // Null clears every readout and removes the current model; no fade runs, so loading
            // ends here and the toggles come back at once.
            if (m_PreviewShooter == null)
            {
                NameLabel.text = string.Empty;
                ChargePips.Value = 0;
                MassPips.Value = 0;
                SpeedPips.Value = 0;
                SuperInfoButton.gameObject.SetActive(false);

                StarPips.text = "0";
                MaxCooldownLabel.text = "00:00";
				if (PreviewRenderer.GetOpenModel != null)
				{
					Destroy(PreviewRenderer.GetOpenModel);
				}

                m_Loading = false;
                NewInventory.Instance.EnableDisableToggles(true);
            }
            else
            {
                NameLabel.text = m_PreviewShooter.Name;
                ChargePips.Value = m_PreviewShooter.ChargesAvailable;
                MassPips.Value = m_PreviewShooter.GetMassDisplayVal;
                SpeedPips.Value = m_PreviewShooter.GetSpeedDisplayVal;
                SuperInfoButton.gameObject.SetActive(true);

                SuperNameLabel.text = m_PreviewShooter.GetSpecial.Name;
                StarPips.text = m_PreviewShooter.Stars.ToString();

                RepairData starData = RepairData.GetRepairFromStars((int)m_PreviewShooter.Stars);
                if (starData != null)
                {
                    // Repair time is shown as two digits followed by ":00", e.g. Time 5 gives
                    // "05:00"; with no RepairData the label keeps its previous text.
                    MaxCooldownLabel.text = string.Format("{0:D2}:00", starData.Time);
                }
                else
                {
                    Debug.LogError("Could not find RepairData for shooterId: " + m_PreviewShooter.ItemId + " which has " + m_PreviewShooter.Stars + " stars");
                }

                // The renderer gets the new id now but loads the model only after the fade-out
                // finishes.
                PreviewRenderer.ShooterItemID = m_PreviewShooter.ItemId;
                PreviewAlpha.PlayForward();
            }
        }
    }

    #region << Monobehaviour >>
    private void Start()
    {
        // Begins in the cleared, no-shooter state.
        PreviewShooter = null;
    }

    private void Update()
	{
		if (PreviewRenderer.GetOpenModel == null)
		{
			return;
		}

        if (!m_ShouldRotate)
        {
            return;
        }

        // Spins the model about its own up axis at AutoRotateSpeed degrees per second, using
        // smoothed frame time.
        PreviewRenderer.GetOpenModel.transform.Rotate(Vector3.up * Time.smoothDeltaTime * AutoRotateSpeed, Space.Self);
	}
	#endregion

	#region << Inspector methods (mouse callback, animation callback) >>
	public void OnPreviewAlphaFinish()
	{
        // Only the end where alpha has reached zero starts a load; the end of the fade back in
        // does nothing.
        if (PreviewAlpha.value <= 0)
        {
            Callback afterWork = delegate {
                PreviewRenderer.LoadShooterModel(delegate {
                    m_Loading = false;
                    NewInventory.Instance.EnableDisableToggles(true);
                    PreviewAlpha.PlayReverse();
                });
            };

            // Once 5 or more ids are recorded, the record is reset and assets are unloaded before
            // loading; the id loaded on that pass is not recorded.
            if (m_LoadedShooters.Count >= UNLOAD_THRESHOLD)
            {
                m_LoadedShooters.Clear();
                ShooterData.ClearMaterials();
                StartCoroutine(WaitForResourceUnload(afterWork));
            }
            else
            {
                string itemid = PreviewRenderer.ShooterItemID;
                if (!m_LoadedShooters.ContainsKey(itemid))
                {
                    m_LoadedShooters.Add(itemid, itemid);
                }
                afterWork();
            }
        }
	}

    public void OnSuperInfoPressed()
    {
        if (m_PreviewShooter == null) return;

        DescriptionWindow.OpenWindow(m_PreviewShooter.GetSpecial);
    }

	public void OnClick()
	{
		if (m_Animating)
		{
			return;
		}
		if (PreviewRenderer.GetOpenModel == null)
		{
			return;
		}

		OpenShooterController myCtrl = PreviewRenderer.GetModelController;
		ShooterStagingInfo stageInfo = myCtrl.GetComponent<ShooterStagingInfo>();
		// Blocks further taps until the animation callback and a short wait clear it.
		m_Animating = true;

		Vector3 newPosition = myCtrl.transform.localPosition;
		// From idle, the model transforms and moves by minus the staging offset plus BALL_OFFSET;
		// the reverse branch applies the opposite shift, so a tap pair returns it to where it
		// began.
		if (myCtrl.IsInIdle)
		{
			myCtrl.PlayTransform(delegate {
				// A coroutine can't be started on an inactive object, so in that case the lock is
				// released directly.
				if (!gameObject.activeInHierarchy)
				{
					m_Animating = false;
				}
				else
				{
					StartCoroutine(WaitThenStopAnimating());
				}
			});

			newPosition -= stageInfo.GetOffset();
			newPosition += BALL_OFFSET;
		}
		else
		{
			myCtrl.PlayReverseTransform(delegate {
				if (!gameObject.activeInHierarchy)
				{
					m_Animating = false;
				}
				else
				{
					StartCoroutine(WaitThenStopAnimating());
				}
			});

			newPosition += stageInfo.GetOffset();
			newPosition -= BALL_OFFSET;
		}

		StartCoroutine(RepositionModel(myCtrl.transform, newPosition));
	}

    public void OnDragStart()
    {
        m_ShouldRotate = false;
    }

    public void OnDragEnd()
    {
        m_ShouldRotate = true;
    }

	public void OnDrag()
	{
		if (PreviewRenderer.GetOpenModel == null)
		{
			return;
		}

		Vector2 push = (Vector2)UIEventTrigger.currentValue;
		// Horizontal drag distance turns the model about the down axis, so dragging right spins it
		// against the direction of the auto-rotation.
		PreviewRenderer.GetOpenModel.transform.Rotate(Vector3.down * push.x * ManualRotateSpeed, Space.Self);
	}
    #endregion

    private IEnumerator RepositionModel(Transform modelTran, Vector3 newPosition)
	{
		float progress = 0;
		Vector3 oldPosition = PreviewRenderer.GetModelController.transform.localPosition;
		// progress rises by frame time divided by RepositionSpeed, so with 0.75 the move takes
		// about 0.75 seconds.
		while (progress < 1)
		{
			// Stops quietly if the model is destroyed mid-move.
			if (modelTran == null)
			{
				yield break;
			}
			modelTran.localPosition = Vector3.Lerp(oldPosition, newPosition, progress);
			yield return 0;
			progress += Time.smoothDeltaTime * (1f / RepositionSpeed);
		}

		if (modelTran != null)
		{
			// Snaps to the exact target, since the last lerp step stops short of progress 1.
			modelTran.localPosition = newPosition;
		}
	}
	
    private IEnumerator WaitForResourceUnload(Callback cb)
    {
        Debug.Log("Started resource unload!");

        // The load callback waits until Resources.UnloadUnusedAssets reports done.
        AsyncOperation response = Resources.UnloadUnusedAssets();
        while (!response.isDone)
        {
            yield return null;
        }

        Debug.Log("Completed resource unload!");
        if (cb != null)
        {
            cb();
        }
    }

    private IEnumerator WaitThenStopAnimating()
    {
        // Short hold after the animation before taps are accepted again.
        yield return new WaitForSeconds(0.17f);
        m_Animating = false;
    }
}
