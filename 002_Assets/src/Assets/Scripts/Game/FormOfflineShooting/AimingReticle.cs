/*
 * Drives the reticle from a 0–1 charge value. UpdateReticle stretches the pointer, fades in the
 * dots one share at a time, cuts away the ring and prints a percentage. Reset hides the overlay
 * and makes the pointer, base, ticks and dots transparent; it runs on enable and disable so each
 * showing starts blank. SetColorByMass picks the pointer tint and then resets.
 */
using System;
using UnityEngine;
using Random = UnityEngine.Random;

/// <summary>
/// This class controls the visual display of the aiming reticle for offline and online shooting.
/// </summary>
public class AimingReticle : CBaseComponent
{
    public SpriteRenderer Pointer;
    public SpriteRenderer Ticks;
    public SpriteRenderer Base;
    public Renderer Ring;
    public SpriteRenderer[] Dots = new SpriteRenderer[0];
    public GameObject Overlay;
    public TextMesh Percentage;

    private float m_OverlayScale;

    public float MaxPointerLength = 1f;
    public float MinPointerLength = 0.25f;

    /// <summary>
    /// Puts the percentage text on the overlay's sorting layer, one order above it, so the text
    /// draws on top. Also caches the overlay's x scale.
    /// </summary>
    private void Awake()
    {
        var textMeshRend = Percentage.GetComponent<MeshRenderer>();
        var overlayRend = Overlay.GetComponent<Renderer>();

        textMeshRend.sortingLayerID = overlayRend.sortingLayerID;
        textMeshRend.sortingOrder = overlayRend.sortingOrder + 1;
        m_OverlayScale = Overlay.transform.localScale.x;
    }

    public void OnEnable()
    {
        Reset();
    }

    public void OnDisable()
    {
        Reset();
    }

    public void Reset()
    {
        Overlay.SetActive(false);

        Color pointerColor = Pointer.color;
        pointerColor.a = 0f;
        Pointer.color = pointerColor;

        Pointer.transform.localScale = new Vector3(1f, MinPointerLength, 1f);

        Base.color = pointerColor;

        Color ticksColor = Ticks.color;
        ticksColor.a = 0f;
        Ticks.color = ticksColor;

        for (int i = 0; i < Dots.Length; i++)
        {
            Color dotsColor = Dots[i].color;
            dotsColor.a = 0f;
            Dots[i].color = dotsColor;
        }
    }

    public void UpdatePosition(Vector3 position)
    {
        // Lifts the reticle one unit above the given position.
        _gameobject.transform.position = position + Vector3.up;
    }

    public void UpdateRotation(float rotation)
    {
        _gameobject.transform.rotation = Quaternion.Euler(0f, rotation, 0f);
        // Ticks get a fixed world rotation of 90° about x, so they do not turn with the yaw.
        Ticks.transform.eulerAngles = new Vector3(90f, 0f, 0f);
    }

    public void UpdateReticle(float percent)
    {
        Overlay.SetActive(true);

        percent = Mathf.Clamp01(percent);

        Vector3 scale = Pointer.transform.localScale;
        scale.x = 0.5f;
        // Length is interpolated between the min and max: with the defaults 0.25 and 1, a percent
        // of 0.5 gives 0.625.
        scale.y = MinPointerLength + (MaxPointerLength - MinPointerLength) * percent;

        Color pointerColor = Pointer.color;
        pointerColor.a = 0f;
        Pointer.color = pointerColor;

        Pointer.transform.localScale = scale;

        Base.color = pointerColor;

        Color ticksColor = Ticks.color;
        ticksColor.a = 1f;
        Ticks.color = ticksColor;

        // Each dot covers an equal share. With 4 dots the increment is 0.25, and a percent of 0.6
        // gives alphas 1, 1, 0.4 and 0.
        float increment = 1f / Dots.Length;
        float percentRemaining = percent;
        for (int i = 0; i < Dots.Length; i++)
        {
            Color dotsColor = Dots[i].color;
            dotsColor.a = Mathf.Clamp01(percentRemaining / increment);
            Dots[i].color = dotsColor;

            percentRemaining -= increment;
        }

        // Cutoff falls as percent rises and is clamped away from exactly 0 and 1; a percent of 0.3
        // gives 0.7.
        Ring.material.SetFloat("_Cutoff", Mathf.Clamp(1f - percent, 0.00001f, 0.99f));

        // The first 15% reads as 0%, and the rest is rescaled to 0–100: a percent of 0.5 gives
        // ceil(41.18) = 42%.
        if (percent < 0.15f)
        {
            Percentage.text = "0%";
        }
        else
        {
            Percentage.text = Mathf.CeilToInt((percent - 0.15f) / 0.85f * 100f) + "%";
        }
    }

    public void SetColorByMass(float mass)
    {
        // Mass is rounded and then banded: 15 and up, 10 to 14, and below 10.
        int rMass = Mathf.RoundToInt(mass);

        if (rMass >= 15)
        {
            Pointer.color = new Color(1f, 0.4f, 0.4f);
        }
        else if (rMass >= 10)
        {
            Pointer.color = new Color(0f, 0.68f, 1f);
        }
        else
        {
            Pointer.color = new Color(0.4f, 0.94f, 0.3f);
        }

        // Reset keeps the new RGB but sets alpha to zero, so the tint shows only once
        // UpdateReticle runs.
        Reset();
    }
}
