/*
 * Congratulates the player on a completed collection, showing its upper-cased name and a badge
 * image downloaded asynchronously. The button removes focusShooter, clears scene history and loads
 * InventoryNew; Cancel only closes.
 */
using UnityEngine;
using System.Collections.Generic;

public class CollectionCompletedPopup : ToastPopup
{
  public UIButton Button;
  public UITexture ImageSprite;
  private CollectionData m_CollectionData;

  public void Initialize(CollectionData collectionData)
  {
    m_CollectionData = collectionData;

    string body = Localization.Get("collectionCompleted").Replace("[COLLECTION]", collectionData.Name.ToUpper());

    Initialize(Localization.Get("congratulations"), body);
    Initialize(true, null);
    SetCancelButton(false);

    // A null texture only logs a warning and leaves the image as the prefab set it.
    AssetCacheManager.DownloadAndCacheImage(collectionData.BadgeUrl, tex => 
    {
      if (tex == null)
        Debug.LogWarning("StartPopup::Initialize -> tex downloaded for image is null!");
      else
        ImageSprite.mainTexture = tex;
    });
    
  }

  public void PressButton()
  {
    DataStore.Remove("focusShooter");
    Singleton<LevelTransitionManager>.Instance.ClearHistory();
    Singleton<LevelTransitionManager>.Instance.LoadScene("InventoryNew");
    Close();
  }

  public void Cancel()
  {
    Close();
  }
}
