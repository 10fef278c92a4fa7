/*
 * Shows a timed toast for progress on a collection. A static factory places the prefab under the
 * top UI root and anchors it, and Initialize fills in the text and downloads the badge before
 * sliding the toast in. WaitAndReverse slides it out and destroys it, while a click records the
 * shooter and opens the inventory scene.
 */
using UnityEngine;
using System.Collections;

public class CollectionProgressToast : MonoBehaviour
{
    public UILabel Label;
    public UITexture ImageSprite;

    private CollectionData m_CollectionData;
    private string m_ShooterID;

    public void Initialize(CollectionData collectionData, string shooterID)
    {
        m_CollectionData = collectionData;
        m_ShooterID = shooterID;
        // Replaces [COLLECTION] in the localized text and appends progress over the shooter count;
        // three of eight shooters gives "3/8".
        Label.text = Localization.Get("collectionProgress").Replace("[COLLECTION]",m_CollectionData.Name) + " " + CollectionData.CollectionProgress(m_CollectionData) + "/" + m_CollectionData.Shooters.Length;
        AssetCacheManager.DownloadAndCacheImage(m_CollectionData.BadgeUrl, (tex)=>{
            if(tex == null)
            {
                Debug.LogWarning("Asset downloaded is null!");
            }
            else
            {
                ImageSprite.mainTexture = tex;
            }

            // The toast is activated and animated only once the download calls back, and it still
            // appears without a badge when the texture is null.
            gameObject.SetActive(true);
            GetComponent<TweenPosition>().PlayForward();
            StartCoroutine(WaitAndReverse());
        });
    }

    /// <summary>
    /// Stays up for three seconds, then slides out; it is destroyed after a fixed three more
    /// seconds, not after the tween's own duration.
    /// </summary>
    private IEnumerator WaitAndReverse()
    {
        yield return new WaitForSeconds(3f);

        GetComponent<TweenPosition>().PlayReverse();

        yield return new WaitForSeconds(3f);

        Destroy(gameObject);
    }

    /// <summary>
    /// Called by NGUI when the toast is clicked. The DataStore entries pass the shooter to focus,
    /// and the prompt suppression, to the inventory scene, and the navigation history is cleared
    /// before it loads.
    /// </summary>
    private void OnClick()
    {
        DataStore.Add("focusShooter", m_ShooterID);
        DataStore.Add("suppressPrompt", true);
        Singleton<LevelTransitionManager>.Instance.ClearHistory();
        Singleton<LevelTransitionManager>.Instance.LoadScene("InventoryNew", true, false, null);        
    }

    public static CollectionProgressToast ShowCollectionProgressToast(CollectionData collection, string shooterID)
    {

        UIRoot topRoot = null;
        GameObject trueRootObj = GameObject.FindGameObjectWithTag("True Root");

        if(trueRootObj != null)
        {
            topRoot = trueRootObj.GetComponent<UIRoot>();
        }
        else
        {
            UIRoot[] rootList = Object.FindObjectsOfType<UIRoot>();

            foreach(UIRoot root in rootList)
            {
                if(LayerMask.LayerToName(root.gameObject.layer) == "UI")
                {
                    topRoot = root;
                    break;
                }
            }
        }

        GameObject tempPopup = NGUITools.AddChild(topRoot.gameObject, Resources.Load<GameObject>("Prefabs/GUI/CollectionProgressToast"));
        // Anchors the bottom edge to the root with a fixed offset, and the reset applies that
        // position before Initialize starts the animation.
        tempPopup.GetComponent<UIWidget>().bottomAnchor.Set(topRoot.transform,0f,-221f);
        tempPopup.GetComponent<UIWidget>().ResetAndUpdateAnchors();

        CollectionProgressToast toast = tempPopup.GetComponent<CollectionProgressToast>();
        toast.Initialize(collection,shooterID);
        return toast;
    }
}
