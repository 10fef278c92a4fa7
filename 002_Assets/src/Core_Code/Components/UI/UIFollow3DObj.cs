/*
 * Each frame, keeps this UI object over a 3D target. It projects the target through the 3D camera
 * to the screen and back into the UI camera's world space.
 */
using UnityEngine;

public class UIFollow3DObj : CBaseComponent
{
    public Camera CameraUI;
    public Camera Camera3D;
    public Transform ObjectToFollow;

    public bool DeactivateTransformNull = false;

    public Vector2 Offset = Vector2.zero;

    void Start()
    {
        UpdatePos();
    }

    void Update()
    {
        UpdatePos();
    }

    Vector3 GetWorldPos()
    {
        if (Camera3D == null || CameraUI == null || ObjectToFollow == null)
        {
            // If any camera or the target is missing, the current position is returned, so the
            // object stays where it is.
            return GetCachedComponent<Transform>().position;
        }

        return GetScreenWorldPos(Camera3D, CameraUI, ObjectToFollow.position) + new Vector3(Offset.x, Offset.y);
    }

    public void UpdatePos()
    {
        // Deactivates the object only when the target is missing and DeactivateTransformNull is
        // set. Otherwise the position is updated.
        if (ObjectToFollow == null && DeactivateTransformNull)
        {
            _gameobject.SetActive(false);
        }
        else
        {
            GetCachedComponent<Transform>().position = GetWorldPos();
        }
    }

    public static Vector3 GetScreenWorldPos(Camera camera3d, Camera cameraui, Vector3 targetpos)
    {
        // Offset is added afterwards in UI world units. Z is flattened to 0 so the result lies on
        // the UI plane.
        Vector3 screenPos = camera3d.WorldToScreenPoint(targetpos);
        Vector3 uiPos = cameraui.ScreenToWorldPoint(screenPos);
        return new Vector3(uiPos.x, uiPos.y, 0);
    }
}
