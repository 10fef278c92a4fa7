/*
 * Lists the shooters in an orb pack. Show styles the title and clones a hidden template into the
 * grid for each non-null shooter. It then sizes the background, fades the panel in and starts a
 * download chain. DownloadNextShooter picks the first item that still needs assets and passes
 * itself as the completion callback, so items load one at a time until none are left. Close fades
 * out, destroys every clone except the template and drops the pack.
 */
using UnityEngine;

public class OrbPackDisplay : MonoBehaviour
{
    public TweenAlpha AlphaTween;

    public UIGrid ShooterGrid;
    public GameObject ShooterPrefab;
    public UILabel TitleLabel;
    public UI2DSprite Background;

    BuyRandomShooter OrbPack;

    public void Show(BuyRandomShooter orbPack)
    {
        // Without the template or the grid, nothing is built, faded in or downloaded.
        if (ShooterPrefab == null || ShooterGrid == null)
        {
            Debug.LogWarning("OrbPackDisplay::Show -> orbPack, ShooterPrefab, or ShooterGrid is null!");
            return;
        }

        OrbPack = orbPack;

        if (TitleLabel != null)
        {
            TitleLabel.text = OrbPack.Data.Name.ToUpper();
            TitleLabel.effectColor = OrbPack.Data.NameOutlineColor;
            TitleLabel.gradientTop = OrbPack.Data.NameGradientStartColor;
            TitleLabel.gradientBottom = OrbPack.Data.NameGradientEndColor;
        }

        // Clones copy this inactive state, so each clone is switched on by hand further down,
        // while the template itself stays hidden.
        ShooterPrefab.SetActive(false);

        if (OrbPack.Shooters != null)
        {
            for (int i = 0; i < OrbPack.Shooters.Count; i++)
            {
                if (OrbPack.Shooters[i] == null)
                {
                    Debug.LogWarning("OrbPackDisplay::Show -> ShooterData at index: " + i + " is null!");
                    continue;
                }
                
                var go = NGUITools.AddChild(ShooterGrid.gameObject, ShooterPrefab);
                var item = go.GetComponent<BuyItemShooter>();
                if (item == null)
                {
                    Debug.LogWarning("OrbPackDisplay::Show -> ShooterPrefab does not contain a BuyItemShooter component!");
                    Destroy(go);
                    // Every clone comes from the same template, so a template without the
                    // component would fail for all the rest too.
                    break;
                }

                item.vInitialize(OrbPack.Shooters[i]);
                item.SetAvailable();
                item.FaceShooterWidget.alpha = 0f;
                item._gameobject.SetActive(true);
            }

            // Null entries still count toward the height. For example, with a cell height of 200,
            // 3 shooters give 600, none gives 200, and 10 give 2000, which is capped at 1355.
            Background.height = (int)Mathf.Clamp(ShooterGrid.cellHeight * OrbPack.Shooters.Count, ShooterGrid.cellHeight, 1355f);
        }

        var scroll = ShooterGrid.GetComponent<UIScrollView>();
        if (scroll)
        {
            scroll.ResetPosition();
        }

        ShooterGrid.repositionNow = true;

        AlphaTween.PlayForward();

        DownloadNextShooter();
    }

    public void Close()
    {
        AlphaTween.PlayReverse();

        var parentTrans = ShooterGrid.transform;
        for (int i = parentTrans.childCount - 1; i >= 0; i--)
        {
            var child = parentTrans.GetChild(i).gameObject;
            // The template is kept so a later Show can clone it again.
            if (child != ShooterPrefab)
            {
                Destroy(child);
            }
        }

        OrbPack = null;
    }

    void DownloadNextShooter()
    {
        if (ShooterGrid == null)
        {
            return;
        }

        BuyItemShooter nextItem = null;

        foreach (Transform item in ShooterGrid.transform)
        {
            BuyItemShooter BIS = item.GetComponent<BuyItemShooter>();
            if (BIS.Shooter != null && !BIS.Shooter.IsFlag && !BIS.Shooter.FullyInitialized)
            {
                nextItem = BIS;
                break;
            }
        }

        if (nextItem == null)
        {
            return;
        }

        // The chain ends when no grid item matches the check above.
        nextItem.CheckAssets(DownloadNextShooter);
    }
}
