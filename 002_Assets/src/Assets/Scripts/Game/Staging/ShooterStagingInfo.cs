/*
 * Holds per-screen staging offsets for a shooter and helpers that collect its renderers by tag.
 * GetOffset picks an offset from the loaded scene's name.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Contains information for shooters to be staged. Up to the spawner to handle and do something with it.
/// </summary>
public class ShooterStagingInfo : CBaseComponent
{
    public Vector3 LobbyOffset = Vector3.zero;
    public Vector3 InventoryOffset = Vector3.zero;
    public Vector3 ProfileOffset = Vector3.zero;
    public Vector3 MatchMakingOffset = Vector3.zero;
    public Vector3 PopupOffset = Vector3.zero;
    public Vector3 PurchasedPopupOffset = Vector3.zero;
    public float LookOffset = 0f;

    /// <summary>
    /// Only Lobby, Inventory or InventoryNew, and Profile are mapped; any other scene yields zero,
    /// so the MatchMaking, Popup and PurchasedPopup offsets are never returned here.
    /// </summary>
    public Vector3 GetOffset()
    {
        switch (Application.loadedLevelName)
        {
            case "Lobby":
                return LobbyOffset;
            case "Inventory":
            case "InventoryNew":
                return InventoryOffset;
            case "Profile":
                return ProfileOffset;
        }

        return Vector3.zero;
    }

    public List<Renderer> FindAllBodyParts()
    {
        // Each call builds a new list, using the same BodyParts tag that ApplyMaterials fills with
        // the opened material.
        return new List<Renderer>(_gameobject.GetTaggedInChildren<Renderer>("BodyParts"));
    }

    public List<Renderer> FindAllSphereParts()
    {
        return new List<Renderer>(_gameobject.GetTaggedInChildren<Renderer>("SphereParts"));
    }

    public List<Renderer> FindAllFrameParts()
    {
        return new List<Renderer>(_gameobject.GetTaggedInChildren<Renderer>("FrameParts"));
    }
}
