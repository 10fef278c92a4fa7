/*
 * Shows a newly unlocked shooter in two steps. turnOn fades in the shooter image over 0.7 seconds
 * and stores an optional callback. startGleam fades in the name over 1 second and runs the gleam
 * effect. When the gleam has played out and back, the stored callback fires, so turnOn must run
 * before the gleam ends for the callback to be called.
 */
using UnityEngine;

public class UnlockedShooter : MonoBehaviour
{
    public GameObject shooterImg;
    public GameObject gleam;
    public GameObject shine;
    public GameObject shooterName;

    private Callback finishedAim;

    public void turnOn(Callback cb = null)
    {
        this.gameObject.SetActive(true);
        shine.SetActive(true);
        shooterImg.SetActive(true);
        shooterImg.GetComponent<TweenAlpha>().duration = 0.7f;
        shooterImg.GetComponent<TweenAlpha>().PlayForward();

        finishedAim = cb;
    }

    public void startGleam()
    {
        gleam.SetActive(true);
        TweenAlpha gleamTween = gleam.GetComponent<TweenAlpha>();
        shooterName.SetActive(true);
        shooterName.GetComponent<TweenAlpha>().duration = 1f;
        shooterName.GetComponent<TweenAlpha>().PlayForward();
        shooterImg.SetActive(true);

        // The inner SetOnFinished replaces the outer handler. The reverse is therefore started
        // once, and the second finish hides the gleam and fires the callback.
        gleamTween.SetOnFinished(() =>
        {
            gleamTween.PlayReverse();

            gleamTween.SetOnFinished(() =>
            {
                gleam.SetActive(false);

                if (finishedAim != null)
                {
                    finishedAim();
                }
            });
        });
    }
}
