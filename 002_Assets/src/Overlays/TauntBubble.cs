/*
 * Shows a short speech bubble that follows a game object. Initialize checks its arguments,
 * destroys any other bubble following the same object, mirrors the sprite by side, sets the text
 * key and plays a scale tween that grows the bubble, holds it five seconds, shrinks it and
 * destroys it. Follow and the cameras are set in a callback handed to GameManager with zero delay.
 * Until that callback runs, UpdatePosition does nothing; afterwards the bubble tracks the target
 * every frame.
 */
using UnityEngine;

public class TauntBubble : MonoBehaviour
{
    private GameObject Follow;
    private Camera m_FollowCamera;
    private Camera m_UICamera;
    private float offsetX;

    public void Initialize(GameObject follow, string message, Camera followCam, Camera uiCam)
    {
        if (follow == null)
        {
            Debug.LogError("TauntBubble::Initialize -> \"follow\" is null!");
            return;
        }
        if (followCam == null || uiCam == null)
        {
            Debug.LogWarning("TauntBubble::Initialize -> \"followCam\" or \"uiCam\" is null!");
            return;
        }

        // This bubble's Follow is still unset here, so the loop never removes the bubble being
        // initialized.
        TauntBubble[] activeBubbles = FindObjectsOfType<TauntBubble>();
        foreach (TauntBubble b in activeBubbles)
        {
            if (b != null && b.Follow == follow)
            {
                Destroy(b.gameObject);
            }
        }

        UI2DSprite sprite = GetComponentInChildren<UI2DSprite>();
        float x = follow.transform.position.x;
        if (sprite != null)
        {
            // A target left of world x = 0 keeps the sprite as drawn; a target at or right of it
            // gets a mirrored sprite.
            sprite.flip = (x < 0) ? UIBasicSprite.Flip.Nothing : UIBasicSprite.Flip.Horizontally;
        }
        GameManager.Instance.waitForTimeCo(0f, new Callback(()=>{
            Follow = follow;
            m_FollowCamera = followCam;
            m_UICamera = uiCam;
            offsetX = 0;
            if (sprite != null)
            {
                // Shifts by half the sprite width toward the unflipped side: at width 120, an
                // unflipped bubble moves 60 right and a flipped one 60 left.
                offsetX = ((sprite.flip == UIBasicSprite.Flip.Nothing) ? 1 : -1) * sprite.localSize.x / 2;
            }
            UpdatePosition();
        }));
        UILocalize text = GetComponentInChildren<UILocalize>();
        if (text)
        {
            text.key = message;
        }
        TweenScale scale = GetComponent<TweenScale>();
        if (scale != null)
        {

            scale.delay = 0f;
            scale.PlayForward();
            // The first finish swaps in a destroy callback, then plays in reverse after a 5 second
            // delay, giving grow, hold, shrink and destroy in that order.
            scale.SetOnFinished(new EventDelegate.Callback(() =>
            {
                scale.SetOnFinished(new EventDelegate.Callback(() =>
                {
                    Destroy(gameObject);
                }));
                scale.delay = 5f;
                scale.PlayReverse();
            }));
        }
        SoundManager.PlaySound(SoundManager.Sound.Taunt, 1f, false);
    }

    private void Update()
    {
        UpdatePosition();
    }

    private void UpdatePosition()
    {
        if (Follow && m_FollowCamera && m_UICamera)
        {
            // Projects the target through its own camera into the UI camera's space, relative to
            // this transform. Z is zeroed so the bubble stays flat in the UI.
            Vector3 pos = NGUIMath.WorldToLocalPoint(Follow.transform.position, m_FollowCamera, m_UICamera, transform);
            pos.z = 0;
            pos.x += offsetX;
            transform.localPosition = pos;
        }
    }

    private System.Collections.IEnumerator CleanUp()
    {
        yield return new WaitForSeconds(5f);
        TweenScale scale = GetComponent<TweenScale>();
        if (scale != null)
        {
            scale.PlayReverse();
        }
        yield return new WaitForSeconds(1f);
        Destroy(gameObject);
    }
}
