/*
 * Shows a popup of up to three newly unlocked shooters. The static OpenWindow clones the window
 * from a resource prefab, keeps the single live window in Instance, and clones one row from a
 * template for each shooter ID that resolves, filling in its name and closed sprite. The rows are
 * then revealed one at a time through a chained turnOn callback, and the grid is repositioned
 * every frame until that chain ends. Closing fades the window out before destroying it, and
 * OnDestroy clears Instance so another window can open.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public sealed class UnlockedShootersWindow : CBaseComponent
{
	public TweenAlpha AlphaTween;
	public UIGrid ShooterUnlockedParent;
	public GameObject ShooterUnlockedPrefab;
	public GameObject CloseButton;
	
	private bool Repositioned;
	
	public static UnlockedShootersWindow Instance = null;

    private List<UnlockedShooter> unlockedList = new List<UnlockedShooter>();

	public static void OpenWindow(List<string> unlockedshooters)
	{
		// Only one window can be open at a time, and a null or empty list opens nothing.
		if(Instance != null || unlockedshooters == null || unlockedshooters.Count == 0)
		{
			return;
		}
		
		Object prefab = Resources.Load<Object>("Prefabs/GUI/UnlockedShootersWindow");
		
		if(prefab == null)
		{
			return;
		}
		
		GameObject gameObject = (GameObject)Instantiate(prefab);
		
		Instance = gameObject.GetComponent<UnlockedShootersWindow>();
		
		if(Instance == null || Instance.ShooterUnlockedPrefab == null)
		{
			MonoBehaviour.Destroy(gameObject);
			return;
		}

        int numUnlocks = 0;
		// numUnlocks counts only IDs that resolve, so unknown IDs don't use up one of the three
		// slots; for example, IDs bad, a, b, c, d give rows a, b and c.
		for(int i=0; i<unlockedshooters.Count && numUnlocks < 3; i++)
		{
		    ShooterData shooterdata = ShooterData.GetShooterFromID(unlockedshooters[i]);
		    if(shooterdata == null)
		        continue;

		    GameObject unlockedshooterprefab = Instantiate(Instance.ShooterUnlockedPrefab) as GameObject;
		    unlockedshooterprefab.transform.SetParent(Instance.ShooterUnlockedParent.transform);
		    unlockedshooterprefab.transform.localScale = Vector3.one;

		    unlockedshooterprefab.name = shooterdata.ItemId;
			
		    UnlockedShooter shooterunlock = unlockedshooterprefab.GetComponent<UnlockedShooter>();

		    // The sprite is set inside the callback, so the image may fill in after the row
		    // appears.
		    shooterdata.GetClosedSprite((Sprite sprite) =>{
		        UI2DSprite ShooterUnlockedImage = shooterunlock.shooterImg.GetComponent<UI2DSprite>();
		        if(ShooterUnlockedImage != null)
		        {
		            ShooterUnlockedImage.sprite2D = sprite;
		        }
		    });
		    	
		    UILabel ShooterUnlockedLabel = shooterunlock.shooterName.GetComponent<UILabel>();
		    if(ShooterUnlockedLabel != null)
		    {
		        ShooterUnlockedLabel.text = Localization.Get(shooterdata.Name);
		    }
		    if(Instance.ShooterUnlockedParent != null) unlockedshooterprefab.transform.SetParent(Instance.ShooterUnlockedParent.transform);
		    numUnlocks++;
		    Instance.unlockedList.Add(shooterunlock);
	  	} 
      
        Instance.StartCoroutine(Instance.DisplayShooterSequence());

        // The template is no longer needed once the rows are cloned.
        Destroy(Instance.ShooterUnlockedPrefab);

        Instance.AlphaTween.PlayForward();
    }
	
	private void Update()
	{
		// Repositioned turns true only when the reveal chain runs out, so the grid is laid out
		// again every frame until then.
		if(!Repositioned && ShooterUnlockedParent != null)
		{
			ShooterUnlockedParent.Reposition();
		}
	}
	
	#region Monobehaviour
	private void OnDestroy()
	{
		Instance = null;
	}
	#endregion

    #region Iterators
    IEnumerator DisplayShooterSequence()
    {
        // cb is declared before it is assigned so the delegate can pass itself to each turnOn
        // call; each time it runs it reveals and removes the next row, and sets Repositioned once
        // none remain.
        Callback cb = null;
        cb = delegate()
        {
            if(unlockedList.Count > 0)
            {
                unlockedList[0].turnOn(cb);
                unlockedList.RemoveAt(0);
            }
            else
                Repositioned = true;
        };
        if (unlockedList.Count > 0)
        {
            unlockedList[0].turnOn(cb);
            unlockedList.RemoveAt(0);
        }
        else
            Repositioned = true;
      
        // All the work happens before this first yield.
        yield return null;
    }
    #endregion


    public void OnShopPressed()
    {
        string tier = DataStore.Get("tier", string.Empty);
        // Outside the home tier, the latest scene history entry is dropped before Buy loads.
        if (tier != "home") {
            if(Singleton<LevelTransitionManager>.Instance.SceneHistory.Count > 0)
                Singleton<LevelTransitionManager>.Instance.SceneHistory.Pop();
        }

        DataStore.Add("targetShop", "Shooters");
        // The pressed button's object name is used as the shooter ID; rows are named by ItemId.
        DataStore.Add("targetShooter", UIButton.current.name);
       
        Singleton<LevelTransitionManager>.Instance.LoadScene("Buy", true, false, null, false, true, true, false);
    }
	
	public void OnClosePressed()
	{
        // The window is destroyed only after the fade-out finishes.
        AlphaTween.SetOnFinished(new EventDelegate.Callback(() => { Destroy(_gameobject); }));
		AlphaTween.PlayReverse();
	}
}
