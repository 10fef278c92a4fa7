/*
 * Shows a launch effect above this object and plays the launch sound each time its own shooter
 * fires with a nonzero launch vector. The prefab is loaded once into a static field that every
 * instance shares. Each component creates its effect object on the first launch and reuses it
 * after that.
 */
using UnityEngine;

public class LaunchVFX : CBaseComponent
{
    private const float FullXRot = 70.0f;
    private const float FullZRot = 65.0f;

    private static GameObject LaunchEffectPrefab = null;

    private GameObject LaunchEffect;

    public float HeightOffset = 3.0f;

    private void Start()
    {
        if (LaunchEffectPrefab == null)
        {
            LaunchEffectPrefab = Resources.Load<GameObject>("Prefabs/Playfield/LaunchEffect");
        }
        ShooterInput.ShooterLaunchedEvent += ShooterLaunched;
    }

    private void OnDestroy()
    {
        ShooterInput.ShooterLaunchedEvent -= ShooterLaunched;

        LaunchEffect = null;
    }

    private void ShooterLaunched(ShooterInput sender, Vector3 launchVector)
    {
        if (sender.gameObject == gameObject)
        {
            if (launchVector.magnitude > 0 && LaunchEffectPrefab != null)
            {
                if (LaunchEffect == null)
                {
                    LaunchEffect = (GameObject)GameObject.Instantiate(LaunchEffectPrefab);
                }

                Vector3 normal = launchVector.normalized;
                normal.x = (float)System.Math.Round(normal.x, 2);
                normal.z = (float)System.Math.Round(normal.z, 2);
                Vector3 euler = normal;
                // Because sin(asin(v)) gives back v, the tilt is the rounded direction times the
                // maximum angle. A launch along (1,0,1) normalizes to 0.71 on x and z, which gives
                // X −49.7° and Z 46.15°.
                euler.x = Mathf.Asin(normal.x);
                euler.z = Mathf.Asin(normal.z);

                LaunchEffect.transform.position = _gameobject.transform.position + new Vector3(0, HeightOffset, 0);
                LaunchEffect.transform.eulerAngles = new Vector3(Mathf.Sin(euler.z) * -FullXRot, 0, Mathf.Sin(euler.x) * FullZRot);

                // Turning the object off and on restarts the effect, even if it is still active
                // from the last launch.
                LaunchEffect.SetActive(false);
                LaunchEffect.SetActive(true);

                SoundManager.PlaySound(SoundManager.Sound.ShooterLaunch);
            }
        }
    }
}
