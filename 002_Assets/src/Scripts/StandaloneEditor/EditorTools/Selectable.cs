using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandaloneEditor
{
	public class Selectable : UIDragDropItem
	{
		public static Selectable Selected { get; protected set; }
		public static Gizmo SelectedGizmo { get; protected set; }
		/// <summary>
		/// There is one shared selection across all instances. The gizmo is loaded and instantiated
		/// on first use and is then reused; deselecting hides it instead of destroying it. Pass
		/// null to clear the selection.
		/// </summary>
		public static void SetSelected(Selectable selected)
		{
			Selected = selected;
			
			// If this selectable is null.
			if (Selected == null)
			{
				// If there is a selectable gizmo, reset its parent and turn it off.
				if (SelectedGizmo)
				{
					// Unparenting means the hidden gizmo is not destroyed along with an object
					// that gets deleted while deselected.
					SelectedGizmo.transform.parent = null;
					SelectedGizmo.gameObject.SetActive(false);
				}
			}
			// If this selectable isnt null.
			else
			{
				// If there is no selected gizmo, load it and instantiate it.
				if (!SelectedGizmo)
				{
					var resource = Resources.Load<Gizmo>("Standalone Editor/GizmoAxis");
					SelectedGizmo = Object.Instantiate(resource);
				}

				// Set the target for the selected gizmo.
				SelectedGizmo.SetTarget(Selected.transform);
				// The gizmo mode comes from the stored interaction, so a gizmo created after
				// SetInteraction still shows the right mode.
				SelectedGizmo.SetType(SettingsMenu.CurrentInteraction);
				SelectedGizmo.gameObject.SetActive(true);
			}
		}

		/// <summary>
		/// The type is stored globally even when no gizmo exists, so the next SetSelected call
		/// picks it up.
		/// </summary>
		public static void SetInteraction(GizmoType type)
		{
			SettingsMenu.CurrentInteraction = type;

			// If there is a gizmo, set its type.
			if (SelectedGizmo)
			{
				SelectedGizmo.SetType(type);
			}
		}

		public EditorMenuBase EditorWindow { get; set; }
		/// <summary>
		/// Returns null without an editor window. The lookup key is the GameObject name, so
		/// renaming the object changes which entry is found.
		/// </summary>
		public JSONObject GetJSON { get { return EditorWindow != null ? EditorWindow.GetJSON(_gameobject.name) : null; } }

		public Bool3 MoveControls { get; set; }
		public Bool3 RotateControls { get; set; }
		public Bool3 ScaleControls { get; set; }

		/// <summary>
		/// Objects are made triggers with kinematic, gravity-free bodies so they can be hit and
		/// overlap-tested without physics moving them. They are moved off Ignore Raycast so pointer
		/// raycasts can reach them. Playfield uses 3D components, pachinko uses 2D, and any other
		/// editor adds nothing.
		/// </summary>
		void Awake()
		{
			// If this object is on the ignore raycast layer.
			if (gameObject.layer == LayerMask.NameToLayer("Ignore Raycast"))
			{
				// Change it to the default layer.
				NGUITools.SetLayer(gameObject, LayerMask.NameToLayer("Default"));
			}

			// If this selectable is in the playfield editor.
			if (EditorTools.IsPlayfieldEditor)
			{
				// If this object doesnt have a collider, add one.
				if (GetComponent<Collider>() == null)
				{
					AddCollider();
				}

				// If this object doesnt have a rigidbody, add one.
				if (GetComponent<Rigidbody>() == null)
				{
					_gameobject.AddComponent<Rigidbody>();
				}
				
				// Set it up for interaction.
				GetCachedComponent<Collider>().isTrigger = true;
				GetCachedComponent<Rigidbody>().isKinematic = true;
				GetCachedComponent<Rigidbody>().useGravity = false;
			}
			// If this selectable is in the pachinko editor.
			else if (EditorTools.IsPachinkoEditor)
			{
				// If this object doesnt have a collider, add one.
				if (GetComponent<Collider2D>() == null)
				{
					AddCollider();
				}
				
				// If this object doesnt have a rigidbody, add one.
				if (GetComponent<Rigidbody2D>() == null)
				{
					_gameobject.AddComponent<Rigidbody2D>();
				}
				
				// Set it up for interaction.
				GetCachedComponent<Collider2D>().isTrigger = true;
				GetCachedComponent<Rigidbody2D>().isKinematic = true;
				GetCachedComponent<Rigidbody2D>().gravityScale = 0.0f;
			}
		}
		
		/// <summary>
		/// Keyboard nudges apply only to the selected object and only while it is not being
		/// dragged.
		/// </summary>
		protected override void Update()
		{
			base.Update();

			// Dont run if this is being dragged.
			if (mDragging) return;

			// Dont run if this isnt the current selected object.
			if (Selected != this) return;

			var posChange = GetPositionChange();

			// If the position is changing.
			if (posChange != Vector3.zero)
			{
				// Find the new position.
				var currentPos = GetCachedComponent<Transform>().localPosition;
				// Clamping happens before snapping, and the snapped value is not clamped again.
				var maxPos = EditorTools.MaxPos(EditorWindow);
				if (MoveControls.x)
					currentPos.x = Mathf.Clamp(currentPos.x + posChange.x, -maxPos.x, maxPos.x);
				if (MoveControls.y)
					currentPos.y = Mathf.Clamp(currentPos.y + posChange.y, -maxPos.y, maxPos.y);
				if (MoveControls.z)
					currentPos.z = Mathf.Clamp(currentPos.z + posChange.z, -maxPos.z, maxPos.z);

				// Round it if we are snapping.
				if (SettingsMenu.PositionSnapping)
				{
					// Holding LeftShift halves the snap step. Example: a step of 1.0 becomes 0.5.
					if (MoveControls.x) currentPos.x = currentPos.x.Round(SettingsMenu.PositionSnapValue * (Input.GetKey(KeyCode.LeftShift) ? 0.5f : 1.0f));
					if (MoveControls.y) currentPos.y = currentPos.y.Round(SettingsMenu.PositionSnapValue * (Input.GetKey(KeyCode.LeftShift) ? 0.5f : 1.0f));
					if (MoveControls.z) currentPos.z = currentPos.z.Round(SettingsMenu.PositionSnapValue * (Input.GetKey(KeyCode.LeftShift) ? 0.5f : 1.0f));
				}

				// Set the new position.
				GetCachedComponent<Transform>().localPosition = currentPos;
			}

			var rotChange = GetRotationChange();

			// If the rotation is changing.
			if (rotChange != Vector3.zero)
			{
				// Find the new rotation.
				var currentRot = GetCachedComponent<Transform>().localRotation.eulerAngles;
				if (RotateControls.x) currentRot.x += rotChange.x;
				if (RotateControls.y) currentRot.y += rotChange.y;
				if (RotateControls.z) currentRot.z += rotChange.z;

				// Round it if we are snapping.
				if (SettingsMenu.RotationSnapping)
				{
					if (RotateControls.x) currentRot.x = currentRot.x.Round(SettingsMenu.RotationSnapValue * (Input.GetKey(KeyCode.LeftShift) ? 0.5f : 1.0f));
					if (RotateControls.y) currentRot.y = currentRot.y.Round(SettingsMenu.RotationSnapValue * (Input.GetKey(KeyCode.LeftShift) ? 0.5f : 1.0f));
					if (RotateControls.z) currentRot.z = currentRot.z.Round(SettingsMenu.RotationSnapValue * (Input.GetKey(KeyCode.LeftShift) ? 0.5f : 1.0f));
				}

				// Set the new rotation.
				GetCachedComponent<Transform>().localRotation = Quaternion.Euler(currentRot);
			}

			var scaChange = GetScaleChange();

			// If the scale is changing.
			if (scaChange != Vector3.zero)
			{
				// Find the new scale.
				var currentSca = GetCachedComponent<Transform>().localScale;
				// Each scaled axis stays between 0.1 and 10 before snapping. Example: 0.15 minus
				// 0.1 becomes 0.1.
				if (ScaleControls.x) currentSca.x = Mathf.Clamp(currentSca.x + scaChange.x, 0.1f, 10.0f);
				if (ScaleControls.y) currentSca.y = Mathf.Clamp(currentSca.y + scaChange.y, 0.1f, 10.0f);
				if (ScaleControls.z) currentSca.z = Mathf.Clamp(currentSca.z + scaChange.z, 0.1f, 10.0f);

				// Round it if we are snapping.
				if (SettingsMenu.ScaleSnapping)
				{
					if (ScaleControls.x) currentSca.x = currentSca.x.Round(SettingsMenu.ScaleSnapValue * (Input.GetKey(KeyCode.LeftShift) ? 0.5f : 1.0f));
					if (ScaleControls.y) currentSca.y = currentSca.y.Round(SettingsMenu.ScaleSnapValue * (Input.GetKey(KeyCode.LeftShift) ? 0.5f : 1.0f));
					if (ScaleControls.z) currentSca.z = currentSca.z.Round(SettingsMenu.ScaleSnapValue * (Input.GetKey(KeyCode.LeftShift) ? 0.5f : 1.0f));
				}

				// Set the new scale.
				GetCachedComponent<Transform>().localScale = currentSca;
			}
		}

		/// <summary>
		/// Returns true with a message naming the first object this one overlaps. UI menu objects
		/// never count. Names listed in this object's "validOverlap" JSON array, matched against
		/// another object's UmbrellaName or its "prefab" name, are allowed to overlap. Without JSON
		/// the list is empty, so every intersecting object counts.
		/// </summary>
		public bool InvalidOverlaps(out string error)
		{
			// If this is a UI object, return no.
			if (EditorWindow != null && EditorWindow.GetType() == typeof(UIMenu))
			{
				error = null;
				return false;
			}

			var json = EditorWindow != null ? EditorWindow.GetJSON(_gameobject.name) : null;
			var validOverlaps = json != null ? json.Get("validOverlap", JSONObject.arr) : JSONObject.arr;

			var targetNames = new List<string>();

			validOverlaps.list.ForEach(jsonType =>
			{
				targetNames.Add(jsonType.str);
			});

			// Get all selectables.
			var selectables = new List<Selectable>(FindObjectsOfType<Selectable>());

			List<Vector3> thisPoints = null;
			List<Vector3> otherPoints = null;

			Selectable overlapped = null;
			foreach (var selectable in selectables)
			{
				// Skip if this is is the current object.
				if (selectable == this) continue;

				// Skip if this is UI object.
				if (selectable.EditorWindow.GetType() == typeof(UIMenu)) continue;

				// Skip if editor window its attached to is on the overlap list.
				if (targetNames.Contains(selectable.EditorWindow.UmbrellaName)) continue;

				// Skip if the json object it comes from is on the overlap list.
				var prefabName = selectable.GetJSON != null ? selectable.GetJSON.Get("prefab", selectable.gameObject.name) : selectable.gameObject.name;
				if (targetNames.Contains(prefabName)) continue;

				// Is this a playfield (3D) editor?
				if (EditorTools.IsPlayfieldEditor)
				{
					// If there no overlap, skip it.
					if (!selectable.GetCachedComponent<Collider>().bounds.Intersects(GetCachedComponent<Collider>().bounds)) continue;

					// If this point cloud isnt yet picked, pick it once.
					if (thisPoints == null)
					{
						thisPoints = CTools.GetPolyVertices(GetCachedComponent<Collider>(), Vector3.up, 10u);
						// If vertices can't be produced, the pair is reported as overlapping
						// rather than skipped.
						if (thisPoints == null)
						{
							overlapped = selectable;
							break;
						}
					}

					// Pick the other points here, as there should be multiple others to pick in option.
					otherPoints = CTools.GetPolyVertices(selectable.GetCachedComponent<Collider>(), Vector3.up, 10u);
					if (otherPoints == null)
					{
						overlapped = selectable;
						break;
					}
					
					if (CTools.DoesPolyIntersect(thisPoints, otherPoints, Vector3.up, 0.33f))
					{
						overlapped = selectable;
						break;
					}
				}
				// Is this a pachinko (UI) editor?
				else if (EditorTools.IsPachinkoEditor)
				{
					if (selectable.GetCachedComponent<Collider2D>().IsTouching(GetCachedComponent<Collider2D>()))
					{
						overlapped = selectable;
						break;
					}
				}
			}

			// If the object is not null.
			if (overlapped != null)
			{
				error = "\"" + this.name + "\" is overlapping \"" + overlapped.name + "\".";
				return true;
			}

			// If we got here with no overlaps, we are clear.
			error = null;
			return false;
		}

		public void AddCollider()
		{
			// Is this a playfield editor?
			if (EditorTools.IsPlayfieldEditor)
			{
				// Add a collider to this object.
				var col = NGUITools.AddMissingComponent<BoxCollider>(_gameobject);

				// Get the bounds and make a collider based on them.
				Bounds b = new Bounds { center = transform.position };
				foreach (Renderer r in gameObject.GetComponentsInChildren<Renderer>())
				{
					b.Encapsulate(r.bounds);
				}

				col.size = b.size;
				col.center = transform.InverseTransformPoint(b.center);
				col.isTrigger = true;
			}
			// Is this a pachinko editor?
			else if (EditorTools.IsPachinkoEditor)
			{
				// Add a collider to this object.
				var col = NGUITools.AddMissingComponent<BoxCollider2D>(_gameobject);

				// Get the bounds and make a collider based on them.
				Bounds b = new Bounds { center = transform.position };
				foreach (Renderer r in gameObject.GetComponentsInChildren<Renderer>())
				{
					b.Encapsulate(r.bounds);
				}

				col.size = b.size;
				// Assigning the Vector3 to a 2D offset drops its Z component.
				col.offset = transform.InverseTransformPoint(b.center);
				col.isTrigger = true;
			}
		}

		/// <summary>
		/// Only touch ID -2 opens context menus. If this object is selected it gets the options
		/// menu; if another object is selected it gets the alignment menu.
		/// </summary>
		void OnClick()
		{
			// If this click is from a mouse cursor.
			if (UICamera.currentTouchID == -2)
			{
				// If we have selected this object, open the options menu.
				if (Selected == this)
				{
					ContextMenuPopup.Open(GetOptionsDictionary(), GetCachedComponent<Transform>(), null);
				}
				// If another object is selected, open the align menu.
				else if (Selected != this && Selected != null)
				{
					ContextMenuPopup.Open(GetAlignmentDictionary(), GetCachedComponent<Transform>(), null);
				}
			}
		}

		/// <summary>
		/// Only touch ID -1 selects. A deselect event (false) leaves the current selection
		/// unchanged.
		/// </summary>
		void OnSelect(bool selected)
		{
			// If this click is not from a window controller.
			if (UICamera.currentTouchID != -1)
			{
				// We dont handle selections from the mouse on this script.
				return;
			}

			// Set this as the current selected object.
			if (selected) SetSelected(this);
		}

		/// <summary>
		/// Dragging starts only while the interaction is Move.
		/// </summary>
		protected override void OnPress(bool isPressed)
		{
			// If this click is not from a window controller.
			if (UICamera.currentTouchID != -1)
			{
				// We dont handle drags from the mouse on this script.
				return;
			}

			// If the current interaction is not setup to move objects, dont do anything.
			if (SettingsMenu.CurrentInteraction != GizmoType.Move) return;

			// Call base code.
			base.OnPress(isPressed);
		}

		protected override void OnDragDropStart()
		{
			// If this click is not from a window controller.
			if (UICamera.currentTouchID != -1)
			{
				// We dont handle drags from the mouse on this script.
				return;
			}

			// The collider is turned off while dragging, so the drop surface passed to
			// OnDragDropRelease can be something other than the dragged object. The 3D collider is
			// checked before the 2D one.
			if (GetCachedComponent<Collider>() != null)
			{
				GetCachedComponent<Collider>().enabled = false;
			}
			else if (GetCachedComponent<Collider2D>() != null)
			{
				GetCachedComponent<Collider2D>().enabled = false;
			}
			
			// Call base code.
			base.OnDragDropStart();
		}

		/// <summary>
		/// The object follows the pointer in world space. The point is clamped to the editor
		/// bounds, and locked axes keep their current world value. Snapping is then applied in
		/// local space after the world position has been set.
		/// </summary>
		protected override void OnDrag(Vector2 delta)
		{
			// If this click is not from a window controller.
			if (UICamera.currentTouchID != -1)
			{
				// We dont handle drags from the mouse on this script.
				return;
			}

			// If this is not interactable (highlight/press/drag) we cant drag it.
			if (!interactable) return;

			// If we are not being dragged, or this script is disabled, return.
			if (!mDragging || !enabled || mTouch != UICamera.currentTouch) return;
			
			// Find current position.
			var currentTouch = UICamera.currentTouch;
			var pos = currentTouch.pos;
			var maxPos = Camera.main.ScreenToWorldPoint(pos);

			// Clamp the max pos to the ambit game field.
			var maxSize = EditorTools.MaxPos(EditorWindow);
			maxPos.x = Mathf.Clamp(maxPos.x, -maxSize.x, maxSize.x);
			maxPos.y = Mathf.Clamp(maxPos.y, -maxSize.y, maxSize.y);
			maxPos.z = Mathf.Clamp(maxPos.z, -maxSize.z, maxSize.z);
			if (!MoveControls.x) maxPos.x = GetCachedComponent<Transform>().position.x;
			if (!MoveControls.y) maxPos.y = GetCachedComponent<Transform>().position.y;
			if (!MoveControls.z) maxPos.z = GetCachedComponent<Transform>().position.z;

			// Set pos!
			var transform = GetCachedComponent<Transform>();
			transform.position = maxPos;

			// A snap value at or below 0.001 skips rounding here.
			if (SettingsMenu.PositionSnapping && SettingsMenu.PositionSnapValue > 0.001f)
			{
				// Round pos!
				Vector3 localPos = transform.localPosition;
				if (MoveControls.x) localPos.x = localPos.x.Round(SettingsMenu.PositionSnapValue * (Input.GetKey(KeyCode.LeftShift) ? 0.5f : 1.0f));
				if (MoveControls.y) localPos.y = localPos.y.Round(SettingsMenu.PositionSnapValue * (Input.GetKey(KeyCode.LeftShift) ? 0.5f : 1.0f));
				if (MoveControls.z) localPos.z = localPos.z.Round(SettingsMenu.PositionSnapValue * (Input.GetKey(KeyCode.LeftShift) ? 0.5f : 1.0f));
				transform.localPosition = localPos;
			}
		}

		/// <summary>
		/// Base is never called from here for any touch, so while dragging, position only changes
		/// through OnDrag.
		/// </summary>
		protected override void OnDragDropMove(Vector2 delta)
		{
			// If this click is not from a window controller.
			if (UICamera.currentTouchID != -1)
			{
				// We dont handle drags from the mouse on this script.
				return;
			}
		}
		
		protected override void OnDragDropRelease(GameObject surface)
		{
			// If this click is not from a window controller.
			if (UICamera.currentTouchID != -1)
			{
				// We dont handle drags from the mouse on this script.
				return;
			}

			// If we were over a trash bin, throw us away!
			var trashButton = surface != null ? surface.GetComponent<TrashButton>() : null;
			// Dropping on a trash button skips the base release entirely.
			if (trashButton)
			{
				trashButton.ThrowAway(this);
				return;
			}
			
			// Run base code.
			base.OnDragDropRelease(surface);
		}

		/// <summary>
		/// GetKeyDown gives one step per key press. The unsnapped step is 0.1. The vertical keys
		/// move Y in pachinko and Z in playfield.
		/// </summary>
		Vector3 GetPositionChange()
		{
			var change = Vector3.zero;

			// Handle xaxis movement
			if (MoveControls.x)
			{
				if (Input.GetKeyDown(KeyCode.A) || Input.GetKeyDown(KeyCode.LeftArrow)) change.x = SettingsMenu.PositionSnapping ? -SettingsMenu.PositionSnapValue : -0.1f;
				else if (Input.GetKeyDown(KeyCode.D) || Input.GetKeyDown(KeyCode.RightArrow)) change.x = SettingsMenu.PositionSnapping ? +SettingsMenu.PositionSnapValue : 0.1f;
			}

			if (EditorTools.IsPachinkoEditor)
			{
				if (MoveControls.y)
				{
					if (Input.GetKeyDown(KeyCode.W) || Input.GetKeyDown(KeyCode.UpArrow)) change.y = SettingsMenu.PositionSnapping ? +SettingsMenu.PositionSnapValue : 0.1f;
					else if (Input.GetKeyDown(KeyCode.S) || Input.GetKeyDown(KeyCode.DownArrow)) change.y = SettingsMenu.PositionSnapping ? -SettingsMenu.PositionSnapValue : -0.1f;
				}
			}
			
			// Handle the zaxis movement if this is a playfield!
			if (EditorTools.IsPlayfieldEditor)
			{
				if (MoveControls.z)
				{
					if (Input.GetKeyDown(KeyCode.W) || Input.GetKeyDown(KeyCode.UpArrow)) change.z = SettingsMenu.PositionSnapping ? +SettingsMenu.PositionSnapValue : 0.1f;
					else if (Input.GetKeyDown(KeyCode.S) || Input.GetKeyDown(KeyCode.DownArrow)) change.z = SettingsMenu.PositionSnapping ? -SettingsMenu.PositionSnapValue : -0.1f;
				}
			}

			return change;
		}

		/// <summary>
		/// Q/E rotate around Y in playfield and around Z in pachinko. The unsnapped step is 5
		/// degrees.
		/// </summary>
		Vector3 GetRotationChange()
		{
			var change = Vector3.zero;

			// Handle yaxis rotation if this is a playfield!
			if (EditorTools.IsPlayfieldEditor)
			{
				if (RotateControls.y)
				{
					if (Input.GetKeyDown(KeyCode.E)) change.y = SettingsMenu.RotationSnapping ? +SettingsMenu.RotationSnapValue : 5f;
					else if (Input.GetKeyDown(KeyCode.Q)) change.y = SettingsMenu.RotationSnapping ? -SettingsMenu.RotationSnapValue : -5f;
				}
			}

			// Handle zaxis rotation if this is a pachinko!
			if (EditorTools.IsPachinkoEditor)
			{
				if (RotateControls.z)
				{
					if (Input.GetKeyDown(KeyCode.E)) change.z = SettingsMenu.RotationSnapping ? +SettingsMenu.RotationSnapValue : 5f;
					else if (Input.GetKeyDown(KeyCode.Q)) change.z = SettingsMenu.RotationSnapping ? -SettingsMenu.RotationSnapValue : -5f;
				}
			}

			return change;
		}

		Vector3 GetScaleChange()
		{
			// If this is a pachinko, dont do any scaling.
			if (EditorTools.IsPachinkoEditor) return Vector3.zero;

			var change = Vector3.zero;
			
			// Handle xaxis scale
			if (ScaleControls.x)
			{
				if (Input.GetKeyDown(KeyCode.J)) change.x = SettingsMenu.ScaleSnapping ? -SettingsMenu.ScaleSnapValue : -0.1f;
				else if (Input.GetKeyDown(KeyCode.L)) change.x = SettingsMenu.ScaleSnapping ? +SettingsMenu.ScaleSnapValue : 0.1f;
			}

			// Handle yaxis scale if this is a pachinko.
			if (EditorTools.IsPachinkoEditor)
			{
				if (ScaleControls.y)
				{
					if (Input.GetKeyDown(KeyCode.I)) change.y = SettingsMenu.ScaleSnapping ? +SettingsMenu.ScaleSnapValue : 0.1f;
					else if (Input.GetKeyDown(KeyCode.K)) change.y = SettingsMenu.ScaleSnapping ? -SettingsMenu.ScaleSnapValue : -0.1f;
				}
			}

			// Handle the zaxis scale if this is a playfield!
			if (EditorTools.IsPlayfieldEditor)
			{
				if (ScaleControls.z)
				{
					if (Input.GetKeyDown(KeyCode.I)) change.z = SettingsMenu.ScaleSnapping ? +SettingsMenu.ScaleSnapValue : 0.1f;
					else if (Input.GetKeyDown(KeyCode.K)) change.z = SettingsMenu.ScaleSnapping ? -SettingsMenu.ScaleSnapValue : -0.1f;
				}
			}

			return change;
		}

		/// <summary>
		/// Delete is always offered and needs a TrashButton in the scene. The 90-degree entries
		/// appear only when the editor's rotation axis is enabled, and they work on world rotation,
		/// unlike the keyboard, which uses local rotation.
		/// </summary>
		Dictionary<string, Callback> GetOptionsDictionary()
		{
			var dictionary = new Dictionary<string, Callback>
			{
				{ "Delete", () =>
				{
					var trash = FindObjectOfType<TrashButton>();
					if (trash)
					{
						trash.ThrowAway(this);
					}
					else
					{
						Debug.LogError("No TrashButton could be found in the scene!");
					}
				} }
			};

			if ((EditorTools.IsPlayfieldEditor && RotateControls.y) || (EditorTools.IsPachinkoEditor && RotateControls.z))
			{
				dictionary.Add("Snap to 90", () =>
				{
					Vector3 euler = GetCachedComponent<Transform>().rotation.eulerAngles;
					if (EditorTools.IsPlayfieldEditor) euler.y = euler.y.Round(90.0f);
					else if (EditorTools.IsPachinkoEditor) euler.z = euler.z.Round(90.0f);
					GetCachedComponent<Transform>().rotation = Quaternion.Euler(euler);
				});
			}

			if ((EditorTools.IsPlayfieldEditor && RotateControls.y) || (EditorTools.IsPachinkoEditor && RotateControls.z))
			{
				dictionary.Add("Rotate Clockwise (90)", () =>
				{
					Vector3 euler = GetCachedComponent<Transform>().rotation.eulerAngles;
					if (EditorTools.IsPlayfieldEditor) euler.y += 90.0f;
					else if (EditorTools.IsPachinkoEditor) euler.z += 90.0f;
					GetCachedComponent<Transform>().rotation = Quaternion.Euler(euler);
				});
			}

			if ((EditorTools.IsPlayfieldEditor && RotateControls.y) || (EditorTools.IsPachinkoEditor && RotateControls.z))
			{
				dictionary.Add("Rotate Anticlockwise (90)", () =>
				{
					Vector3 euler = GetCachedComponent<Transform>().rotation.eulerAngles;
					if (EditorTools.IsPlayfieldEditor) euler.y -= 90.0f;
					else if (EditorTools.IsPachinkoEditor) euler.z -= 90.0f;
					GetCachedComponent<Transform>().rotation = Quaternion.Euler(euler);
				});
			}

			return dictionary;
		}

		/// <summary>
		/// Builds the menu shown when clicking a non-selected object. Every action moves or turns
		/// the currently Selected object to match this one; this object itself is never changed.
		/// Returns an empty menu when nothing is selected.
		/// </summary>
		Dictionary<string, Callback> GetAlignmentDictionary()
		{
			var dictionary = new Dictionary<string, Callback>();
			if (Selected == null)
			{
				return dictionary;
			}

			if (Selected.MoveControls.x)
			{
				dictionary.Add("Align With (X)", () =>
				{
					var posFrom = GetCachedComponent<Transform>().position;
					var posTo = Selected.GetCachedComponent<Transform>().position;
					posTo.x = posFrom.x;
					Selected.GetCachedComponent<Transform>().position = posTo;
				});
			}

			if ((EditorTools.IsPlayfieldEditor && Selected.MoveControls.z) || (EditorTools.IsPachinkoEditor && Selected.MoveControls.y))
			{
				dictionary.Add("Align With (" + (EditorTools.IsPlayfieldEditor ? "Z" : "Y") + ")", () =>
				{
					var posFrom = GetCachedComponent<Transform>().position;
					var posTo = Selected.GetCachedComponent<Transform>().position;
					if (EditorTools.IsPlayfieldEditor) posTo.z = posFrom.z;
					else if (EditorTools.IsPachinkoEditor) posTo.y = posFrom.y;
					Selected.GetCachedComponent<Transform>().position = posTo;
				});
			}

			if ((EditorTools.IsPlayfieldEditor && Selected.RotateControls.y) || (EditorTools.IsPachinkoEditor && Selected.RotateControls.z))
			{
				dictionary.Add("Look At", () =>
				{
					var posFrom = GetCachedComponent<Transform>().position;
					var posTo = Selected.GetCachedComponent<Transform>().position;
					if (EditorTools.IsPlayfieldEditor)
					{
						// Zeroing the height of both points removes pitch, so only the yaw around
						// Vector3.up is used.
						posTo.y = posFrom.y = 0.0f;
					}
					else if (EditorTools.IsPachinkoEditor)
					{
						// Pachinko works in the X/Y plane, so Y is copied into Z and then zeroed.
						// LookRotation then measures the angle on the XZ plane. Example: this at
						// (1,0,0) and Selected at the origin gives direction (1,0,0), a yaw of 90,
						// and a Z rotation of -90.
						posFrom.z = posFrom.y;
						posTo.z = posTo.y;
						posTo.y = posFrom.y = 0.0f;
					}

					// The direction points from the Selected object toward this one.
					var direction = posFrom - posTo;
					var lookRotation = Quaternion.LookRotation(direction, Vector3.up).eulerAngles;
					var rotation = Selected.GetCachedComponent<Transform>().rotation.eulerAngles;
					if (EditorTools.IsPlayfieldEditor)
					{
						rotation.y = lookRotation.y;
					}
					else if (EditorTools.IsPachinkoEditor)
					{
						// The yaw is negated before being applied to Z, so a positive yaw turns
						// the object the opposite way around Z.
						rotation.z = -lookRotation.y;
					}

					Selected.GetCachedComponent<Transform>().rotation = Quaternion.Euler(rotation);

					Debug.Log("position = " + posFrom
							+ "\ntargetPos = " + posTo
							+ "\nlookRotation = " + lookRotation
							+ "\nrotation = " + rotation);

				});
			}

			return dictionary;
		}
	}
}
