/*
 * One tile in the gacha scroll strip. Initialize looks up the shooter by ID, fills in its name,
 * super name and star count, requests its image and then activates the tile. After that, Update
 * watches the tile's position against the scroll view and plays a roll sound each time the tile
 * passes the view's centre line.
 */
using UnityEngine;

public sealed class GachaScreenItem : CBaseComponent
{
    public string ShooterID { get; private set; }

    public UI2DSprite ShooterImage;
    public TweenAlpha NotWonFade;

    public string ShooterName { get; private set; }
    public string SuperName { get; private set; }

    public UIGrid StarContainer;
    public GameObject StarPrefab;
    public UILabel StarCountLabel;

    public ShooterData m_ShooterData;
    Transform m_ScrollViewTrans;
    bool m_PlaySound;

    public void Initialize(string shooterID, Transform scrollViewTrans)
    {
        ShooterID = shooterID;
        m_ScrollViewTrans = scrollViewTrans;

        m_ShooterData = ShooterData.GetShooterFromID(ShooterID);
        // Returns before any text is set, so ShooterName and SuperName stay null.
        if (m_ShooterData == null)
        {
            Debug.LogError("GachaScreenItem::Initialize -> ShooterData for \"" + ShooterID + "\" cannot be found!");
            Destroy(gameObject);
            return;
        }

        ShooterName = m_ShooterData.Name.ToUpper();
     
        // An out-of-range SpecialIndex falls back to a fixed super name instead of indexing past
        // the list.
        if (m_ShooterData.SpecialIndex >= 0 && m_ShooterData.SpecialIndex < Special.SpecialList.Count)
        {
            SuperName = Special.SpecialList[m_ShooterData.SpecialIndex].Name;
        }
        else
        {
            Debug.LogWarning("GachaScreenItem::Initialize() -> Invalid SpecialIndex for shooter id: " + shooterID);
            SuperName = "INSTABOOM";
        }

        // The callback may run later. A null texture or a missing ShooterImage leaves the sprite
        // unchanged. The pivot is the texture centre.
        m_ShooterData.GetOpenedTexture((tex) =>
            {
                if (tex != null && ShooterImage != null)
                {
                    ShooterImage.sprite2D = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(tex.width / 2f, tex.height / 2f));
                }
            });

        StarCountLabel.text = m_ShooterData.Stars.ToString();

        _gameobject.SetActive(true);
    }

    public void FadeOut()
    {
        NotWonFade.PlayForward();
    }

    void Update()
    {
        if (m_ScrollViewTrans != null)
        {
            Transform trans = GetCachedComponent<Transform>();
            // The negated scroll offset is the content x at the view's centre. For example, with
            // the scroll at -300, panelPos is 300: a tile at 350 arms the sound, and the sound
            // plays once it reaches 300 or less.
            float panelPos = -m_ScrollViewTrans.localPosition.x;

            if (!m_PlaySound)
            {
                if (trans.localPosition.x > panelPos)
                {
                    m_PlaySound = true;
                }
            }
            else
            {
                if (trans.localPosition.x <= panelPos)
                {
                    SoundManager.PlaySound(SoundManager.Sound.GachaRoll, 1f, true);
                    m_PlaySound = false;
                }
            }
        }
    }

    void OnDestroy()
    {
        // Drops the cached roll sound when the tile goes away.
        SoundManager.RemoveCache(SoundManager.Sound.GachaRoll);
    }
}
