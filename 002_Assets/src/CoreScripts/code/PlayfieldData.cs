/*
 * Holds the scene references for a playfield: its level data, bounds, floor, solo and multiplayer
 * UI, two spawn points, and two keyed lists of spawned objects. One instance is exposed through a
 * static accessor. Awake registers the instance only when the loaded scene is "Playfield".
 * Elsewhere the accessor searches the scene on first read and caches what it finds.
 */
using System.Collections.Generic;

using UnityEngine;

public class PlayfieldData : CBaseComponent
{
	private static PlayfieldData _Instance = null;
	public static PlayfieldData Instance
	{
		get
		{
			// If the search finds nothing, _Instance stays null, so every later read searches
			// again until a PlayfieldData exists.
			if (_Instance == null) _Instance = FindObjectOfType<PlayfieldData>();
			return _Instance;
		}
		private set { _Instance = value; }
	}
	
	
	// Instance Variables
	
	public LevelData Data = null;
	
	[Space(15f)]
	public GameObject Bounds = null;
	
	[Space(15f)]
	public Transform FloorRoot = null;
	
	[Space(5f)]
	public GameObject Floor = null;
	
	[Space(15f)]
	public Transform UIRoot = null;
	public Transform SoloUI = null;
	public Transform MultiUI = null;
	
	[Space(5f)]
	public GameObject SoloTimer = null;
	public PlayfieldPortraitUI MultiPlayer1 = null;
	public PlayfieldPortraitUI MultiPlayer2 = null;
	
	[Space(15f)]
	public Vector3 SpawnPoint1 = Vector3.zero;
	public Vector3 SpawnPoint2 = Vector3.zero;
	
	[Space(15f)]
	public Transform DarbleRoot = null;
	/// <summary>
	/// The field is readonly, so the dictionary itself is never replaced, but its keys and lists
	/// can be changed freely.
	/// </summary>
	public readonly Dictionary<string, List<GameObject>> Cyvavel = new Dictionary<string, List<GameObject>>();
	
	[Space(15f)]
	public Transform ObstacleRoot = null;
	public readonly Dictionary<string, List<GameObject>> Obstacles = new Dictionary<string, List<GameObject>>();
	
	// MonoBehaviour Lifecycle

	void Awake()
	{
		if (Application.loadedLevelName != "Playfield") return;
		Instance = this;
	}
	
	void OnDestroy()
	{
		// Clears the static reference only when it points at this object, so destroying some other
		// PlayfieldData leaves the registered one in place.
		if (Instance == this)
		{
			Instance = null;
		}
	}

	// Properties
	
	public bool IsMultifield
	{
		// Also true for subclasses of MultifieldData, and false while Data is null.
		get { return (Data is MultifieldData); }
	}
}
