/*
 * One cell in the inventory shooter grid: a portrait with cooldown, a count badge and a selection
 * toggle. NewInventory fills it through Initialize and the filter uses Visible. Choosing a shooter
 * that is on cooldown offers speed repairs for its lowest-cooldown instance.
 */
using UnityEngine;

public class NewInventoryEntry : CBaseComponent
{
    public UIWidget MainWidget;

    public UIToggle SelectedToggle;

    [Space(10)]
    public ShooterPortrait Portrait;

    [Space(10)]
    public UILabel CountLabel;


    public bool Visible
    {
        // Visibility is the widget's alpha, so hidden entries still hold their place in the grid.
        get { return MainWidget.alpha > 0f; }
        set { MainWidget.alpha = value ? 1 : 0; }
    }

    public ShooterData Data { get; private set; }

    public void Initialize(ShooterData data, int count = 1, bool selected = false)
    {
        Data = data;

        MainWidget.alpha = 1;

        SetCount(count);
        SetSelected(selected);

        Portrait.Initialize(data.ItemId);
        Portrait.SetCooldown(true);
    }

    public void SetCount(int count)
    {
        CountLabel.text = count.ToString();
        // The badge is shown only for counts above 1.
        CountLabel.cachedTransform.parent.gameObject.SetActive(count > 1);
    }

    public void SetSelected(bool selected)
    {
        SelectedToggle.value = selected;
    }

    public string GetDefaultSortName()
    {
        return Data.DefaultSortingName;
    }

	public void ShooterSelected()
	{
		if(!UIToggle.current.value)
			return;

		if(Portrait.CheckCooldown())
		{
		    var lowestCooldownInstance = User.Me.LowestCooldownInstance(Data.ItemId);

		    PopupManager.SpawnSpeedRepairsPopup(Data, lowestCooldownInstance, () =>
		    {
		        // After the repair the player info is fetched again, and the cooldown is cleared
		        // only once that fetch returns.
		        User.GetPlayerInfo(user => Portrait.ClearCooldown());
		    });
		}
	}
}
