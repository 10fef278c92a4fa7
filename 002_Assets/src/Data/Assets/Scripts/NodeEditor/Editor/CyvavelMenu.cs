using System.Collections.Generic;

using UnityEngine;

namespace StandaloneEditor
{
	/// <summary>
	/// Handles the UI/instancing of Cyvavel that players can place in their boards. Basically a subclass interface for
	/// the ObstaclesMenu on a string+number level.
	/// </summary>
	public class CyvavelMenu : EditorMenuBase
	{
		// Properties...

		private const uint MINIMUM_CYVAVEL = 1;

		private static readonly Dictionary<string, CyvavelMenuEntry> m_Entries = new Dictionary<string, CyvavelMenuEntry>();

		public static CyvavelMenu Instance { get; private set; }

		public static Dictionary<string, List<GameObject>> Cyvavel { get; private set; }

		public static uint DarbleCount
		{
			get
			{
				uint total = 0;

				foreach(List<GameObject> list in Cyvavel.Values)
				{
					total += (uint)list.Count;
				}

				return total;
			}
		}

		[Space(5f)]
		[Header("- - - Darble Window - - -")]

		public TextAsset DarbleEntries;
		public CyvavelMenuEntry EntryPrefab;

		[Space(10f)]

		public UIGrid Grid;
	
		// Methods...

		public static void RemoveDarble(GameObject go)
		{
			string prefab = go.name;

			if(Cyvavel.ContainsKey(prefab))
			{
				Cyvavel[prefab].Remove(go);
			}

			CyvavelMenuEntry entry = GetEntry(prefab);

			if(entry != null)
			{
				ComplexityBar.RemoveComplexity(entry.JSON);
			}
		}

		public static CyvavelMenuEntry GetEntry(string prefabName)
		{
			return m_Entries.ContainsKey(prefabName) ? m_Entries[prefabName] : null;
		}

		protected override void Awake()
		{
			Instance = this;

			Cyvavel = new Dictionary<string, List<GameObject>>();
			
			SetupEntries(new JSONObject(DarbleEntries ? DarbleEntries.text : "[]"));

			base.Awake();	
		}

		public override string UmbrellaName
		{
			get
			{
				return "[Darble]";
			}
		}

		public override JSONObject GetJSON(string prefabName)
		{
			CyvavelMenuEntry entry = null;
			CyvavelMenuEntry temp = GetEntry(prefabName);

			entry = temp;

			return (temp != null) ? entry.JSON : null;
		}

		/// <summary>
		/// Meant to stay public. Used only to import already existing darble.
		/// </summary>
		/// <param name="obj">The obj to start with.</param>
		public void ImporterAddDarble(GameObject obj)
		{
			DarbleCreated(obj);	
		}

		public void SetupEntries(JSONObject json)
		{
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
				
				GameObject newDuck = NGUITools.AddChild(Grid.gameObject, EntryPrefab.gameObject);
				CyvavelMenuEntry entry = newDuck.GetComponent<CyvavelMenuEntry>();
				
				// IMPORTANT: Entry needs to specify its a Darble here.
				entry.Initialize(obstacle);
				
				if(entry._gameobject.activeSelf)
				{
					entry.Draggable.CloneCreated = DarbleCreated;
					
					m_Entries.Add(entry.PrefabName, entry);					
				}
				else
				{
					Destroy(newDuck);
				}
			}
			
			EntryPrefab.gameObject.SetActive(false);
			
			// 11/17/13 - Fixed a bug where the grid wasn't getting resized on init.
			Grid.Reposition();
		}

		public override bool HasError(out string error)
		{
			// First we need to see if the maximum required darble has been met.
			uint reqDarble = 0;

			foreach(KeyValuePair<string, CyvavelMenuEntry> obstacle in m_Entries)
			{
				JSONObject obsJson = GetJSON(obstacle.Key);

				if(!Cyvavel.ContainsKey(obstacle.Key))
				{
					continue;
				}

				// First check to see if this obstacle has any incompatible obstacle types placed.
				if(obsJson.HasField("incompatibleType"))
				{
					foreach(JSONObject type in obsJson.Get("incompatibleType", JSONObject.arr).list)
					{
						if(Cyvavel.ContainsKey(type.str) && Cyvavel[type.str].Count > 0)
						{
							error = obstacle.Key + " and " + type + " are incompatible on the same field.";

							return true;
						}
					}
				}

				// Check to see if this obstacle has been placed more than its max count.
				if(obsJson.HasField("maxCount") && Cyvavel[obstacle.Key].Count > obsJson.Get("maxCount", 999))
				{
					error = "Instances of " + obstacle.Key + " exceed maximum of " + obsJson.Get("maxCount", 999);
					
					return true;
				}
				
				// This Obstacle will count towards the required.
				if(obsJson.Get("satisfiesReq", false))
				{
					reqDarble += (uint)Cyvavel[obstacle.Key].Count;
				}
			}
			
			if(reqDarble >= MINIMUM_CYVAVEL)
			{
				error = null;
				return false;
			}
			
			// At this point then we haven't reached the required amount.
			error = "Playfield has too few cyvavel.";

			return true;
		}

		protected void DarbleCreated(GameObject go)
		{
			Selectable selectable = go.AddMissingComponent<Selectable>();

			selectable.EditorWindow = this;
			selectable.MoveControls = new Bool3(true, false, true);
			selectable.RotateControls = new Bool3(false, false, false);
			selectable.ScaleControls = new Bool3(false, false, false);
			
			// 1/9/15 - Make the object selected and set its transform, otherwise it doesn't actually POP.
			Selectable.SetInteraction(GizmoType.None);
			Selectable.SetSelected(selectable);
				
			go.transform.SetParent(PlayfieldData.Instance.DarbleRoot);

			// 12/20/13 - All cyvavel will NOT have a forceHeight property. Set the height to 100% because they WILL be using
			// world coords instead of local coords regardless.
			Vector3 pos = go.transform.position;
			pos.y = 0.25f;
			go.transform.position = pos;
			
			// 9/3/14 - Changed JSON from prefab property to instance property.
			JSONObject json = GetJSON(go.name);

			// Remove the components that a darble instance doesn't want.
			JSONObject removeOmit = json.Get("removeComponents", new JSONObject(JSONObject.Type.ARRAY));

			foreach(JSONObject component in removeOmit.list)
			{
				if(go.GetComponent(component.str) != null)
				{
					Destroy(go.GetComponent(component.str));
				}
			}
			
			if(go.GetComponent<Collider>() == null)
			{
				go.AddMissingComponent<BoxCollider>();
			}
				
			// Log this new darble.
			if(!Cyvavel.ContainsKey(go.name))
			{
				Cyvavel.Add(go.name, new List<GameObject>(10));
			}

			Cyvavel[go.name].Add(go);

			ComplexityBar.AddComplexity(json);

			ForceUpdateWindow();
		}

		/// <summary>
		/// Cyvavel Menu doesn't need to update any UI. Make it happy.
		/// </summary>
		public override void ForceUpdateWindow()
		{
		}
	}
}
