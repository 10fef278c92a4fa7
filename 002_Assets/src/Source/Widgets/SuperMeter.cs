/*
 * Shows the active player's super charge as a row of nibs plus one action button. The first Show
 * caches the active player's Charge and adds one nib sprite to the grid for each point of
 * ChargeMax; later calls reuse the cached Charge and nibs. Each Show then sizes and centers the
 * background, fills nibs up to ChargeValue, and turns on exactly one of UseSuper, UseFree or
 * UseCubez. A press calls Down, which uses the local player's special and flags it as an extra
 * when no charge is stored.
 */
using System.Collections.Generic;
using UnityEngine;

public class SuperMeter : CBaseComponent
{
    public GameObject Meter;
    public GameObject Glow;
    public SpriteRenderer Background;
    public SpriteRenderer FillPrefab;
    public UIGrid FillGrid;
    public GameObject NoChargeGlow;

    public Sprite BackgroundNormal;
    public Sprite BackgroundReady;
    public Sprite FillEmpty;
    public Sprite FillFull;
    public Sprite FillReady;
    public GameObject SuperButton;

    private Charge m_Charge;
    private readonly List<SpriteRenderer> m_FillNibs = new List<SpriteRenderer>(10);

    public void Show()
    {
        if (!this.m_Charge)
        {
            m_Charge = GameManager.Instance.GetActivePlayer().GetCachedComponent<Charge>();

            // Without a Charge, Show returns before anything is built or displayed.
            if (m_Charge == null) {
                return;
            }

            for (var i = 0; i < this.m_Charge.ChargeMax; ++i)
            {
                var nibGo = NGUITools.AddChild(this.FillGrid.gameObject, this.FillPrefab.gameObject);
                var nibspr = nibGo.GetComponent<SpriteRenderer>();
                nibGo.name = i.ToString("D2");
                nibGo.SetActive(true);

                nibspr.sprite = this.FillEmpty;
                this.m_FillNibs.Add(nibspr);
            }

            this.FillGrid.Reposition();
        }

        if (this.m_Charge)
        {
            // Width covers at most five nibs, and height adds a row for every five nibs. With 7
            // nibs, x = 0.05 + 5*2 = 10.05 and y = 0.25 + (7/5 + 1)*2 = 4.25, since integer
            // division gives 1.
            this.Background.transform.localScale = new Vector2(
                0.05f + Mathf.Min(5, this.m_FillNibs.Count) * 2f,
                0.25f + (this.m_FillNibs.Count / 5 + 1) * 2f);
            this.Glow.SetActive(this.m_Charge.ChargeValue > 0);

            for (var i = 0; i < this.m_FillNibs.Count; ++i)
            {
                // Nib i shows ready while ChargeValue exceeds i, so a charge of 3 lights nibs 0, 1
                // and 2.
                this.m_FillNibs[i].sprite = this.m_Charge.ChargeValue > i ? this.FillReady : this.FillEmpty;
            }

            var newCenter = new Vector3();

            // Center on shooter
            var n = this.m_FillNibs.Count - 1;
            // An even count averages the two middle nibs: with 4 nibs n is 3, giving nibs 1 and 2.
            // An odd count uses the middle one: with 5 nibs, nib 2.
            if (this.m_FillNibs.Count % 2 == 0) {
                newCenter = (this.m_FillNibs[n / 2].transform.position + this.m_FillNibs[n / 2 + 1].transform.position) / 2;
            }
            else {
                // Odd number
                newCenter = this.m_FillNibs[n / 2].transform.position;
            }

            this.Background.transform.position = newCenter;

            this.gameObject.SetActive(true);

            // Every button is hidden first, so only the one chosen below stays visible.
            foreach (Transform subButton in this.SuperButton.transform)
            {
                subButton.gameObject.SetActive(false);
            }

            // Stored charge comes first. Next comes the free super, when it is ready and enabled.
            // Otherwise the paid option is shown with ExtraSuperCost.
            if (this.m_Charge.ChargeValue > 0)
            {
                this.SuperButton.transform.FindChild("UseSuper").gameObject.SetActive(true);
            }
            else if (User.Me.IsFreeSuperReady && ConfigData.FreeExtraEnabled)
            {
                this.SuperButton.transform.FindChild("UseFree").gameObject.SetActive(true);
            }
            else
            {
                this.SuperButton.transform.FindChild("UseCubez").gameObject.SetActive(true);
                this.SuperButton.transform.FindChild("UseCubez").FindChild("Num").GetComponent<TextMesh>().text = ConfigData.ExtraSuperCost.ToString();
            }
        }
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    #region EventHandlers
    private void Down()
    {
        SuperMeterManager.ButtonTouched = true;
        var player = GameManager.Instance.Players[GameManager.Instance.LocalPlayer];
        // chargedSuper reads the Charge cached by Show.
        var chargedSuper = 0 < this.m_Charge.ChargeValue;

        if (player.CanUseSpecial())
        {
            if (chargedSuper) {
                player.UseSpecial();
            }
            else {
                // Without stored charge the use is flagged as an extra, and UseExtraSuper gets
                // true when the free super isn't ready.
                player.ExtraUsed = true;
                player.UseSpecial();
                User.UseExtraSuper(!User.Me.IsFreeSuperReady);
            }
        }
    }

    private void OnPress(bool isDown)
    {
        if (isDown) {
            this.Down();
        }
    }
    #endregion
}
