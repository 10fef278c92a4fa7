/*
 * Keeps the board's LevelData in static Data, created as MultifieldData in Awake or replaced by
 * ImporterSetData, and syncs it with three text inputs. The validators filter typed characters,
 * the On...Changed handlers write input values into Data, and ForceUpdateWindow copies Data back
 * into the inputs. HasError fails while the item ID is still the placeholder.
 */
using UnityEngine;

namespace StandaloneEditor
{
	public class LevelDataMenu : EditorMenuBase
	{
		// Properties...

		public static LevelDataMenu Instance { get; private set; }

		[Space(5f)]
		[Header("- - - Data Window - - -")]
		public UIInput ItemIdInput;

		[Space(10f)]
		public UIInput NameInput;
		public UIInput MinVersionInput;

		public static LevelData Data { get; protected set; }

		// Methods...
		
		protected override void Awake()
		{
			Debug.Log("LevelDataMenu.Awake()");
			
			Instance = this;

			Data = null;

			if(EditorTools.IsMultifieldEditor)
			{
				Data = new MultifieldData();
			}
			else
			{
				Debug.LogError("INVALID BOARD STATE!!!\n + \nIsMultifieldEditor = " + EditorTools.IsMultifieldEditor);
			}

			// This placeholder is the exact value HasError rejects, so a new board reports an
			// error until an ID is typed in.
			Data.ItemId = "play-board-id";
			Data.Name = "Board Name";
			Data.MinVersion = VersionNumber.Zero;

			ItemIdInput.onValidate = ValidateItemIdInput;
			MinVersionInput.onValidate = ValidateMinVersionInput;

			base.Awake();
		}

		public void ImporterSetData(LevelData data)
		{
			Debug.Log("LevelDataMenu.ImporterSetData()");
			
			Data = data;
		}

		public override bool HasError(out string error)
		{
			if(Data.ItemId == "play-board-id")
			{
				error = "Playfield has invalid board ID: \"" + Data.ItemId + "\".";

				return true;
			}
			
			error = null;

			return false;
		}

		private char ValidateItemIdInput(string text, int charIndex, char addedChar)
		{
			if(!"0123456789-abcdefghijklmnopqrstuvwxyz_".Contains(addedChar.ToString()))
			{
				return '\0';
			}

			// All IDs start with "play-" which adds five characters!
			if(text.Length > 20)
			{
				return '\0';
			}

			return addedChar;
		}

		private char ValidateMinVersionInput(string text, int charIndex, char addedChar)
		{
			if(!"0123456789.".Contains(addedChar.ToString()))
			{
				return '\0';
			}
			
			if(text.Length > 12)
			{
				return '\0';
			}
			
			return addedChar;
		}

		public override void ForceUpdateWindow()
		{
			// The input text box for board ID should not show the "play-" prefix.
			ItemIdInput.value = Data.ItemId.Remove(0, 5).ToLower();
			NameInput.value = Data.Name;
			MinVersionInput.value = Data.MinVersion.ToString();
		}
			
		public void OnItemIdChanged()
		{
			// Restores the prefix that ForceUpdateWindow strips, e.g. typing "board1" stores
			// "play-board1".
			Data.ItemId = "play-" + UIInput.current.value;
		}

		public void OnNameChanged()
		{
			Data.Name = UIInput.current.value;
		}

		public void OnMinVersionChanged()
		{
			Data.MinVersion = UIInput.current.value.Parse(Data.MinVersion);
		}
	}
}
