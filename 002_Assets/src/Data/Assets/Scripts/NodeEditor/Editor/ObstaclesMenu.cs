using System.Collections.Generic;

using UnityEngine;

namespace StandaloneEditor
{
	/// <summary>
	/// Same entry and instance bookkeeping as CyvavelMenu. Entry JSON may also override transform
	/// limits, height, collider and orientation.
	/// </summary>
	public class ObstaclesMenu : EditorMenuBase
	{
		// Properties...

		private static readonly Dictionary<string, ObstaclesMenuEntry> m_Entries = new Dictionary<string, ObstaclesMenuEntry>();

		public static ObstaclesMenu Instance { get; private set; }

		public static Dictionary<string, List<GameObject>> Obstacles { get; private set; }

		public static uint ObstacleCount
		{
			get
			{
				uint total = 0;

				foreach(List<GameObject> list in Obstacles.Values)
				{
					total += (uint)list.Count;
				}

				return total;
			}
		}

		[Header("- - - Obstacle Window - - -")]
		[Space(5f)]
		public TextAsset ObstacleEntries;
		public ObstaclesMenuEntry EntryPrefab;

		[Space(10f)]
		public UIGrid Grid;

		// Methods...

		public static void RemoveObstacles(GameObject go)
		{
			string prefab = go.name;

			if(Obstacles.ContainsKey(prefab))
			{
				Obstacles[prefab].Remove(go);
			}

			ObstaclesMenuEntry entry = GetEntry(prefab);

			if(entry != null)
			{
				ComplexityBar.RemoveComplexity(entry.JSON);
			}
		}

		public static ObstaclesMenuEntry GetEntry(string prefabName)
		{
			return m_Entries.ContainsKey(prefabName) ? m_Entries[prefabName] : null;
		}

		protected override void Awake()
		{
			Instance = this;

			Obstacles = new Dictionary<string, List<GameObject>>();
			
			// A missing TextAsset falls back to an empty array, so no entries are built.
			SetupEntries(new JSONObject(ObstacleEntries ? ObstacleEntries.text : "[]"));

			base.Awake();	
		}

		public override string UmbrellaName
		{
			get
			{
				return "[Obstacle]";
			}
		}

		public override JSONObject GetJSON(string prefabName)
		{
			ObstaclesMenuEntry entry = null;
			ObstaclesMenuEntry temp = GetEntry(prefabName);

			entry = temp;

			return (temp != null) ? entry.JSON : null;
		}

		/// <summary>
		/// Meant to stay public. Used only to import already existing, wired, obstacles.
		/// </summary>
		public void ImporterAddObstacle(GameObject obj)
		{
			ObstacleCreated(obj);
		}

		public void SetupEntries(JSONObject json)
		{
			// Entries are rebuilt from scratch. The Add below throws if one payload lists the same
			// PrefabName twice.
			m_Entries.Clear();
			
			foreach(JSONObject obstacle in json.list)
			{
				// Check to see if the obstacle has an allowed play mode..
				if(obstacle.HasField("playMode"))
				{				
					List<string> validModes = new List<string>();
					
					obstacle.Get("playMode", JSONObject.arr).list.ForEach(delegate(JSONObject modeJson)
					{
						validModes.Add(modeJson.str);
					} );
					
					// Skip this payload if the editor is Multifield and it doesn't have multifield in its play modes.
					if(EditorTools.IsMultifieldEditor && !validModes.Contains("Multi"))
					{
						continue;
					}
				}
				
				GameObject newObstacle = NGUITools.AddChild(Grid.gameObject, EntryPrefab.gameObject);
				ObstaclesMenuEntry entry = newObstacle.GetComponent<ObstaclesMenuEntry>();
				
				// IMPORTANT: Entry needs to specify its an Obstacle, not a Darble, for now. This is done internally.
				entry.Initialize(obstacle);
				
				if(entry._gameobject.activeSelf)
				{
					entry.Draggable.CloneCreated = ObstacleCreated;
					
					m_Entries.Add(entry.PrefabName, entry);					
				}
				else
				{
					Destroy(newObstacle);
				}
			}
			
			// Hidden only after cloning. Clones copy the template's active state, and inactive
			// clones are discarded above.
			EntryPrefab.gameObject.SetActive(false);
			
			// 11/17/13 - Fixed a bug where the grid wasn't getting resized on init.
			Grid.Reposition();
		}

		/// <summary>
		/// Only names with at least one placed instance are checked: first maxCount, then
		/// incompatibility, then Warp. The first failure found is returned.
		/// </summary>
		public override bool HasError(out string error)
		{
			// Assume success and return only at fail states.

			foreach(KeyValuePair<string, ObstaclesMenuEntry> obstacle in m_Entries)
			{
				// Skipping empty lists means an incompatibility is reported only when both types
				// are placed.
				if(!Obstacles.ContainsKey(obstacle.Key) || Obstacles[obstacle.Key].Count == 0)
				{
					continue;
				}

				ObstaclesMenuEntry obsEntry = obstacle.Value;
				JSONObject obsJson = obsEntry.JSON;

				// First check is to see if the current obstacle has been placed more than its max allowed...
				if(obsJson.HasField("maxCount") && Obstacles[obstacle.Key].Count > obsJson.Get("maxCount", 999))
				{
					error = "Instances of " + obstacle.Key + " exceed maximum of " + obsJson.Get("maxCount", 999);
					
					return true;
				}
				
				// ... then see if it has any incompatible obstacle types placed...
				if(obsJson.HasField("incompatibleType"))
				{
					foreach(JSONObject type in obsJson.Get("incompatibleType", JSONObject.arr).list)
					{
						if(Obstacles.ContainsKey(type.str) && Obstacles[type.str].Count > 0)
						{
							error = obstacle.Key + " and " + type + " are incompatible on the same field.";

							return true;
						}
					}
				}
				
				// ... finally see if this is a special case obstacle like a Warp!
				if(obstacle.Key == "Warp")
				{
					if(Obstacles[obstacle.Key].Count > 2)
					{
						error = "Only 2 warps can be placed on a field.";

						return true;
					}
					else if(Obstacles[obstacle.Key].Count % 2 == 1)
					{
						error = "Warps must be placed in pairs.";

						return true;
					}
				}
			}
			
			error = null;

			return false;
		}

		protected void ObstacleCreated(GameObject go)
		{
			Selectable selectable = go.AddMissingComponent<Selectable>();

			selectable.EditorWindow = this;
			// Defaults per editor. The playfield moves on X and Z, rotates on Y and scales on X
			// and Z. Other editors move on X and Y only. JSON ranges below override these.
			selectable.MoveControls = EditorTools.IsPlayfieldEditor ? new Bool3(true, false, true) : new Bool3(true, true, false);
			selectable.RotateControls = EditorTools.IsPlayfieldEditor ? new Bool3(false, true, false) : new Bool3(false, false, false);
			selectable.ScaleControls = EditorTools.IsPlayfieldEditor ? new Bool3(true, false, true) : new Bool3(false, false, false);

			// 1/9/15 - Make the object selected and set its transform, otherwise it doesn't actually POP.
			Selectable.SetInteraction(GizmoType.None);
			Selectable.SetSelected(selectable);
			
			// 12/31/13 - Moved to reflect new prefab parenting scheme.
			go.transform.SetParent(PlayfieldData.Instance.ObstacleRoot);
			
			ObstaclesMenuEntry entry = GetEntry(go.name);
			// Needs a registered entry for go.name; GetEntry returns null for unknown names.
			JSONObject json = entry.JSON;

			if(json.HasField("moveRange"))
			{
				selectable.MoveControls = new Bool3(json["moveRange"]);
			}
			
			if(json.HasField("rotateRange"))
			{
				selectable.RotateControls = new Bool3(json["rotateRange"]);
			}
			
			if(json.HasField("scaleRange"))
			{
				selectable.ScaleControls = new Bool3(json["scaleRange"]);
			}
			
			// 11/21/13 - Specified a forceHeight on an obstacle prefab, update its position when created to comply.
			if(EditorTools.IsPlayfieldEditor)
			{
				Vector3 pos = go.transform.position;
				pos.y = json.Get("forceHeight", 0.2f);
				go.transform.position = pos;
			}
			else
			{
				Vector3 pos = go.transform.localPosition;
				pos.z = json.Get("forceHeight", -0.2f);
				go.transform.localPosition = pos;
			}

			// 2/13/14 - Moved here and updated really clean-like...
			JSONObject removeOmit = json.Get("removeComponents", new JSONObject(JSONObject.Type.ARRAY));

			foreach(JSONObject component in removeOmit.list)
			{
				if(go.GetComponent(component.str) != null)
				{
					Debug.Log("Removing component \"" + component.str + "\" from instance.");
					Destroy(go.GetComponent(component.str));
				}
			}

			// customColliderSize applies only in the playfield editor, as a BoxCollider, and in
			// the pachinko editor, as a BoxCollider2D. Other editors get neither collider and also
			// skip AddCollider.
			if(json.HasField("customColliderSize"))
			{
				if(EditorTools.IsPlayfieldEditor)
				{
					BoxCollider col = go.AddMissingComponent<BoxCollider>();
					col.center = json["customColliderSize"].Get("center", new JSONObject()).ReadVector3();
					col.size = json["customColliderSize"].Get("size", new JSONObject()).ReadVector3();
				}
				else if(EditorTools.IsPachinkoEditor)
				{
					BoxCollider2D col = go.AddMissingComponent<BoxCollider2D>();
					col.offset = json["customColliderSize"].Get("center", new JSONObject()).ReadVector2();
					col.size = json["customColliderSize"].Get("size", new JSONObject()).ReadVector2();
				}
			}
			else if(go.GetComponent<Collider>() == null
			&& go.GetComponent<Collider2D>() == null)
			{
				go.GetComponent<Selectable>().AddCollider();
			}
			
			Selectable.SetSelected(go.GetComponent<Selectable>());
			
			if(json.HasField("forceOrientation"))
			{
				ForceOrientation orientation = go.AddMissingComponent<ForceOrientation>();
				// CenterFree is passed as the fallback orientation.
				orientation.Type = json.GetEnum<ForceOrientation.OrientationType>("forceOrientation", ForceOrientation.OrientationType.CenterFree);
			}
			
			// Log this new obstacle.
			if(!Obstacles.ContainsKey(go.name))
			{
				Obstacles.Add(go.name, new List<GameObject>(10));
			}

			// Nothing prevents adding the same object twice. ImporterAddObstacle goes through this
			// path as well.
			Obstacles[go.name].Add(go);

			ComplexityBar.AddComplexity(json);

			ForceUpdateWindow();
		}

		/// <summary>
		/// Obstacles don't get any special updates. Make it happy.
		/// </summary>
		public override void ForceUpdateWindow()
		{
		}
	}
}
