/*
 * Fills a player portrait panel. It shows the player's name cut to a length limit, and an
 * upper-case label for the special with a backing bar sized to the text width. It also shows a
 * portrait sprite scaled toward PortraitSize pixels and a timer drawn through a material cutoff
 * value.
 */
using UnityEngine;

public class PlayfieldPortraitUI : CBaseComponent
{
    public float PortraitSize = 256f;
    public float MinimumSuperLength = 7f;
    public float SuperLengthPlus = 0.5f;

    [Space(10)]
    public int MaxNameLength = 12;
    public TextMesh NameLabel;

    public TextMesh SuperLabel;
    public SpriteRenderer PortraitSprite;
    public MeshRenderer TimerGraphic;

    public void UpdateName(string name)
    {
        // Longer names keep only their first MaxNameLength characters, which is 12 by default.
        if (name.Length > MaxNameLength)
        {
            name = name.Substring(0, MaxNameLength);
        }

        NameLabel.text = name;
    }

    public void UpdateSuper(Special.SpecialInfo? special)
    {
        if (special.HasValue)
        {
            SuperLabel.text = special.Value.Name.ToUpperInvariant();
            SuperLabel.gameObject.SetActive(true);

            // The label's first child is used as the bar. Renderer extents are half-sizes, so
            // localsize.x is half the text width in label space. The bar gets that width plus
            // SuperLengthPlus, at least MinimumSuperLength, with a fixed height of 7.
            var scaler = SuperLabel.transform.GetChild(0);
            var bounds = SuperLabel.GetComponent<Renderer>().bounds;
            var localsize = SuperLabel.transform.InverseTransformVector(bounds.extents);
            scaler.localScale = new Vector3(Mathf.Max(MinimumSuperLength, localsize.x + SuperLengthPlus), 7f, 1f);
        }
        else
        {
            SuperLabel.gameObject.SetActive(false);
        }
    }

    public void UpdateSprite(Sprite sprite)
    {
        if (sprite != null)
        {
            var scale = PortraitSprite.transform.localScale;

            // The factor is multiplied into the current scale. For example, a 512-pixel-wide
            // sprite with PortraitSize 256 halves the x scale.
            scale.x *= PortraitSize / sprite.rect.width;
            scale.y *= PortraitSize / sprite.rect.height;
            
            PortraitSprite.transform.localScale = scale;
            
            PortraitSprite.sprite = sprite;
            PortraitSprite.gameObject.SetActive(true);
        }
        else
        {
            PortraitSprite.gameObject.SetActive(false);
        }
    }

    public void UpdateTimer(float percent)
    {
        // percent is written straight to the shader's _Cutoff property; Renderer.material gives
        // this renderer its own material instance.
        TimerGraphic.material.SetFloat("_Cutoff", percent);
    }
}
