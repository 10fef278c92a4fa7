using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using GameServer;
using StandaloneEditor;
using UnityEngine;
using Xunit;

namespace Darbles.Tests
{
	/// <summary>The standalone editors, started on EditorSplash, on checkouts of cyvavel-data and cyvavel-shooters that each test makes.</summary>
	public class EditorTests : ServerTest
	{
		public EditorTests()
		{
			MakeRepos(m_Data);
		}

		// The editors were written for checkouts under /Users/: EditorTools' index updates prefix any other path that starts
		// with "/" with the data folder a second time. A folder kept as a relative path is used as it is.
		static string DataRepo(string data) { return Path.GetRelativePath(Directory.GetCurrentDirectory(), Path.Combine(data, "repos", "cyvavel-data")); }
		static string ShootersRepo(string data) { return Path.GetRelativePath(Directory.GetCurrentDirectory(), Path.Combine(data, "repos", "cyvavel-shooters")); }

		static byte[] Png(int size) { return new Texture2D(size, size).EncodeToPNG(); }

		// A JPEG's start and its frame header: all that the engine stand-in reads of one.
		static byte[] Jpg(int size) { return new byte[] { 0xFF, 0xD8, 0xFF, 0xC0, 0, 17, 8, (byte)(size >> 8), (byte)size, (byte)(size >> 8), (byte)size, 3, 1, 0x11, 0, 2, 0x11, 0, 3, 0x11, 0, 0xFF, 0xD9 }; }

		/// <summary>Boards: play-bumpers and play-diamond live (in the index), play-local only on disk. Shooters: shoot-optico-a
		/// and shoot-flag-usa live, shoot-local only on disk, each with its sprites and zips; the source art of optico.</summary>
		static void MakeRepos(string data)
		{
			string repo = DataRepo(data), source = Path.Combine(ShootersRepo(data), "shooters", "optico");
			foreach (string dir in new[] { "data", "multifields", "shooters" })
				Directory.CreateDirectory(Path.Combine(repo, dir));
			Directory.CreateDirectory(source);
			File.WriteAllText(Path.Combine(repo, "data/multifields.json"), "{\"multifields\": [{\"itemId\": \"play-diamond\", \"name\": \"Diamond\", \"version\": 2}, {\"itemId\": \"play-bumpers\", \"name\": \"Bumpers\"}]}");
			File.WriteAllText(Path.Combine(repo, "multifields/play-bumpers.json"), "{\"data\": {\"itemId\": \"play-bumpers\", \"name\": \"Bumpers\"}, "
				+ "\"ui\": {\"multiPlayer1\": {\"x\": -1.8, \"y\": 0, \"z\": -4.2}, \"multiPlayer2\": {\"x\": 1.8, \"y\": 0, \"z\": 4.2}}, "
				+ "\"spawn\": {\"spawn1\": {\"x\": 0, \"y\": 0.25, \"z\": -3.5}, \"spawn2\": {\"x\": 0, \"y\": 0.25, \"z\": 3.5}}, "
				+ "\"obstacle\": {\"JetBumper\": [{\"pos\": {\"x\": -1.5, \"y\": 0.25, \"z\": 0}}]}, \"darble\": {\"Darble\": [{\"pos\": {\"x\": 1, \"y\": 0.25, \"z\": 1}}]}}");
			File.WriteAllText(Path.Combine(repo, "multifields/play-diamond.json"), "{\"data\": {\"itemId\": \"play-diamond\", \"name\": \"Diamond\", \"version\": 2}, \"darble\": {\"Darble\": [{\"pos\": {\"x\": 0, \"y\": 0.25, \"z\": 0}}]}}");
			File.WriteAllText(Path.Combine(repo, "multifields/play-local.json"), "{\"data\": {\"itemId\": \"play-local\", \"name\": \"Alpha\"}}");

			File.WriteAllText(Path.Combine(repo, "data/shooters.json"), "{\"shooters\": ["
				+ "{\"itemId\": \"shoot-optico-a\", \"name\": \"Optico\", \"modelName\": \"shooter\", \"cost\": 500, \"stars\": 2, \"mass\": 6, \"maxSpeed\": 18, \"special\": 0}, "
				+ "{\"itemId\": \"shoot-flag-usa\", \"name\": \"USA\", \"modelName\": \"shooter-flag-usa\", \"premium\": true, \"cost\": 30, \"stars\": 1}]}");
			foreach (string shooter in new[] { "{\"itemId\": \"shoot-optico-a\", \"name\": \"Optico\", \"modelName\": \"shooter\", \"cost\": 500, \"stars\": 2, \"mass\": 6, \"maxSpeed\": 18, \"special\": 0}",
				"{\"itemId\": \"shoot-flag-usa\", \"name\": \"USA\", \"modelName\": \"shooter-flag-usa\", \"premium\": true, \"cost\": 30, \"stars\": 1}",
				"{\"itemId\": \"shoot-local\", \"name\": \"Local\", \"modelName\": \"shooter\", \"stars\": 1}" })
			{
				string id = new JSONObject(shooter).Get("itemId", ""), file = Path.Combine(repo, "shooters", id);
				File.WriteAllText(file + ".json", shooter);
				File.WriteAllBytes(file + ".png", Png(4));
				File.WriteAllBytes(file + "_open.png", Png(8));
				foreach (string zip in new[] { file + ".zip", file + "_lo.zip" })
					using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
						foreach (string look in new[] { "opened", "closed" })
						{
							using (var writer = new StreamWriter(archive.CreateEntry(look + "-mat.json").Open()))
								writer.Write("{\"_Shininess\": 0.5, \"_HeightScale\": 0.7}");
							foreach (string map in new[] { "_texture.jpg", "_height.jpg", "_emission.jpg" })
								using (Stream entry = archive.CreateEntry(look + map).Open())
									entry.Write(Jpg(64));
						}
			}

			File.WriteAllBytes(Path.Combine(source, "optico_closed.png"), Png(16));
			File.WriteAllBytes(Path.Combine(source, "optico_open.png"), Png(32));
			foreach (string map in new[] { "texture", "height", "emission" })
			{
				File.WriteAllBytes(Path.Combine(source, "optico_" + map + ".jpg"), Jpg(1024));
				File.WriteAllBytes(Path.Combine(source, "optico_model_" + map + ".jpg"), Jpg(2048));
			}
		}

		/// <summary>The editors started on EditorSplash with both folders already kept, as after a first start.</summary>
		static Game Editor(Server server, string data)
		{
			var game = new Game(data, server, "EditorSplash");
			PlayerPrefs.SetString("CyvavelDataPath", DataRepo(data));
			PlayerPrefs.SetString("CyvavelShootersPath", ShootersRepo(data));
			Assert.True(game.RunUntil(() => game.Text("EditorSplash/CyvavelShootersLabel") == "cyvavel-shooters: " + ShootersRepo(data)), string.Join("\n", game.Log));
			return game;
		}

		static bool BrowserShows(Game game, string heading, string folder = "/Users/")
		{
			return game.RunUntil(() => Host.Player.Screen().Contains("FileBrowser \"" + heading + "\" [" + folder + "]"));
		}

		// ---- 1. Editor start and the data folders ----

		[Fact]
		public void FirstStartAsksForTheFoldersAndKeepsThem_NextStartUsesThem() { Run(nameof(FirstStartFlow)); Run(nameof(NextStartFlow)); }

		static void FirstStartFlow(Server server, string data)
		{
			var game = new Game(data, server, "EditorSplash");
			Assert.True(BrowserShows(game, "Select cyvavel-data Repo"), string.Join("\n", game.Log));
			Host.Player.Command("pick " + Path.GetFullPath(DataRepo(data)));
			Assert.True(BrowserShows(game, "Select cyvavel-shooters Repo"));
			Host.Player.Command("pick " + Path.GetFullPath(ShootersRepo(data)));
			Assert.True(game.RunUntil(() => game.Text("EditorSplash/CyvavelShootersLabel") == "cyvavel-shooters: " + Path.GetFullPath(ShootersRepo(data))));
			Assert.Equal("cyvavel-data: " + Path.GetFullPath(DataRepo(data)), game.Text("EditorSplash/CyvavelDataLabel"));
			Assert.Equal(Path.GetFullPath(DataRepo(data)), PlayerPrefs.GetString("CyvavelDataPath"));
			Assert.Equal(Path.GetFullPath(ShootersRepo(data)), PlayerPrefs.GetString("CyvavelShootersPath"));
		}

		static void NextStartFlow(Server server, string data)
		{
			var game = new Game(data, server, "EditorSplash");
			Assert.True(game.RunUntil(() => game.Text("EditorSplash/CyvavelShootersLabel") == "cyvavel-shooters: " + Path.GetFullPath(ShootersRepo(data))));
			Assert.DoesNotContain(Host.Player.Screen(), line => line.StartsWith("FileBrowser"));
			game.Click("EditorSplash/MultiButton");
			Assert.True(game.Reach("MultiSelect"));
			Assert.Empty(game.Exceptions);
		}

		[Fact]
		public void AKeptFolderThatIsGoneIsAskedForAgain_ACancelOffersToTryAgain() { Run(nameof(FirstStartFlow)); Directory.Move(DataRepo(m_Data), DataRepo(m_Data) + "-moved"); Run(nameof(GoneFolderFlow)); }

		static void GoneFolderFlow(Server server, string data)
		{
			var game = new Game(data, server, "EditorSplash");
			Assert.True(BrowserShows(game, "Select cyvavel-data Repo"));
			Assert.False(PlayerPrefs.HasKey("CyvavelDataPath"));
			Host.Player.Command("pick");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/ConfirmPopup(Clone)/TitleLabel") == "Failed to get cyvavel-data repo.  Try again?"));
			game.Click("PopupManager/ConfirmPopup(Clone)/Button1");
			Assert.True(BrowserShows(game, "Select cyvavel-data Repo"));
			Host.Player.Command("pick " + Path.GetFullPath(DataRepo(data)) + "-moved");
			Assert.True(game.RunUntil(() => game.Text("EditorSplash/CyvavelDataLabel") == "cyvavel-data: " + Path.GetFullPath(DataRepo(data)) + "-moved"));
		}

		[Fact]
		public void WithoutTheShootersFolderUpdateFromSourceWaitsUntilOneIsPicked() { Run(nameof(NoShootersFolderFlow)); }

		static void NoShootersFolderFlow(Server server, string data)
		{
			var game = new Game(data, server, "EditorSplash");
			PlayerPrefs.SetString("CyvavelDataPath", DataRepo(data));
			Assert.True(BrowserShows(game, "Select cyvavel-shooters Repo"));
			Host.Player.Command("pick");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/DialogPopup(Clone)/TitleLabel") == "Failed to get cyvavel-shooters repo."));
			game.Click("PopupManager/DialogPopup(Clone)/Button1");
			game.Click("EditorSplash/ShooterEditorButton");
			Assert.True(game.Reach("ShooterSelect"));
			Assert.Equal("Select Repo", game.Text("ShooterSelect/BatchUpdateButton/Label"));
			Assert.False(Host.Player.Find("ShooterSelect/EntryGrid/shoot-optico-a/UpdateFromSourceButton").GetComponent<UIButton>().isEnabled);
			game.Click("ShooterSelect/BatchUpdateButton");
			Assert.True(BrowserShows(game, "Select cyvavel-shooters Repo"));
			Host.Player.Command("pick " + Path.GetFullPath(ShootersRepo(data)));
			Assert.True(game.RunUntil(() => game.Text("ShooterSelect/BatchUpdateButton/Label") == "Batch Update"));
			Assert.True(Host.Player.Find("ShooterSelect/EntryGrid/shoot-optico-a/UpdateFromSourceButton").GetComponent<UIButton>().isEnabled);
			Assert.Equal(Path.GetFullPath(ShootersRepo(data)), PlayerPrefs.GetString("CyvavelShootersPath"));
		}

		// ---- 2. Browse and delete boards and shooters ----

		[Fact]
		public void BoardsAreListedFromTheIndexAndTheFolder_DeleteRemovesTheFileAndIndexLine() { Run(nameof(BoardListFlow)); }

		static void BoardListFlow(Server server, string data)
		{
			Game game = Editor(server, data);
			game.Click("EditorSplash/MultiButton");
			Assert.True(game.Reach("MultiSelect"));
			Assert.Equal("play-bumpers \"Bumpers\"", game.Text("MultiSelect/EntryGrid/play-bumpers/IdNameLabel"));
			Assert.NotNull(Host.Player.Find("MultiSelect/EntryGrid/play-local/LocalRootWidget"));
			Assert.Null(Host.Player.Find("MultiSelect/EntryGrid/play-diamond/LocalRootWidget"));

			game.Click("MultiSelect/EntryGrid/play-bumpers/PreviewButton");
			Assert.True(game.RunUntil(() => Host.Player.Find("{Preview} play-bumpers") != null));
			Assert.NotNull(Host.Player.Find("{Preview} play-bumpers").GetComponentInChildren<PlayfieldData>().Obstacles["JetBumper"][0]);
			Assert.NotNull(Host.Player.Find("MultiSelect/EntryGrid/play-bumpers/PreviewTexture").GetComponent<UITexture>().mainTexture);
			game.Click("MultiSelect/EntryGrid/play-bumpers/PreviewButton");
			Assert.True(game.RunUntil(() => Host.Player.Find("{Preview} play-bumpers") == null));

			game.Click("MultiSelect/FilterButton");
			game.Click("ContextMenuPopup(Clone)/OptionGrid/02 Local");
			Assert.Null(Host.Player.Find("MultiSelect/EntryGrid/play-bumpers"));
			Assert.NotNull(Host.Player.Find("MultiSelect/EntryGrid/play-local"));
			game.Click("MultiSelect/FilterButton");
			game.Click("ContextMenuPopup(Clone)/OptionGrid/00 None");

			game.Click("MultiSelect/EntryGrid/play-diamond/DeleteButton");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/ConfirmPopup(Clone)/TitleLabel") == "Delete Diamond?"));
			game.Click("PopupManager/ConfirmPopup(Clone)/Button1");
			Assert.True(game.RunUntil(() => Host.Player.Find("MultiSelect/EntryGrid/play-diamond") == null));
			Assert.False(File.Exists(Path.Combine(DataRepo(data), "multifields/play-diamond.json")));
			Assert.Equal(new[] { "play-bumpers" }, Index(data, "multifields"));

			game.Click("MultiSelect/BackButton");
			Assert.True(game.Reach("EditorSplash"));
			Assert.Empty(game.Exceptions);
		}

		[Fact]
		public void ShootersAreSortedFilteredAndSearched_DeleteRemovesTheirFilesAndIndexLine() { Run(nameof(ShooterListFlow)); }

		static void ShooterListFlow(Server server, string data)
		{
			Game game = Editor(server, data);
			game.Click("EditorSplash/ShooterEditorButton");
			Assert.True(game.Reach("ShooterSelect"));
			Assert.Equal("shoot-optico-a \"Optico\"", game.Text("ShooterSelect/EntryGrid/shoot-optico-a/IdNameLabel"));
			Assert.Equal(8, ((Texture2D)Host.Player.Find("ShooterSelect/EntryGrid/shoot-local/PortraitTexture").GetComponent<UITexture>().mainTexture).width);

			game.Click("ShooterSelect/SortButton");
			game.Click("ContextMenuPopup(Clone)/OptionGrid/02 Name");
			Assert.NotNull(Host.Player.Find("ShooterSelect/EntryGrid/Optico"));
			game.Click("ShooterSelect/FilterButton");
			game.Click("ContextMenuPopup(Clone)/OptionGrid/04 Flag");
			Assert.Equal(new[] { "USA" }, Shown("ShooterSelect/EntryGrid"));
			game.Click("ShooterSelect/FilterButton");
			game.Click("ContextMenuPopup(Clone)/OptionGrid/00 None");
			game.Type("ShooterSelect/SearchInput", "Loc");
			Assert.NotNull(Host.Player.Find("ShooterSelect/SearchButton"));
			game.Click("ShooterSelect/SearchButton");
			Assert.Equal(new[] { "Local" }, Shown("ShooterSelect/EntryGrid"));
			game.Type("ShooterSelect/SearchInput", "");
			game.Click("ShooterSelect/SearchButton");
			Assert.Equal(3, Shown("ShooterSelect/EntryGrid").Length);

			game.Click("ShooterSelect/EntryGrid/Optico/DeleteButton");
			game.Click("PopupManager/ConfirmPopup(Clone)/Button1");
			Assert.True(game.RunUntil(() => Host.Player.Find("ShooterSelect/EntryGrid/Optico") == null));
			Assert.Empty(Directory.GetFiles(Path.Combine(DataRepo(data), "shooters"), "shoot-optico-a*"));
			Assert.Equal(new[] { "shoot-flag-usa" }, Index(data, "shooters"));
			Assert.Empty(game.Exceptions);

			game.Click("ShooterSelect/EntryGrid/Local/LoadButton");
			Assert.True(game.Reach("ShooterEditor"));
			Assert.True(game.RunUntil(() => game.Text("ShooterEditor/StatsWindow/NameInput/label") == "Local"));
			Assert.Equal("shoot-local", game.Text("ShooterEditor/ItemIdInput"));
		}

		static string[] Index(string data, string name)
		{
			return new JSONObject(File.ReadAllText(Path.Combine(DataRepo(data), "data", name + ".json")))[name].list.Select(s => s.Get("itemId", "")).ToArray();
		}

		static JSONObject Entry(string zip, string name)
		{
			using (ZipArchive archive = ZipFile.OpenRead(zip))
			using (var reader = new StreamReader(archive.GetEntry(name).Open()))
				return new JSONObject(reader.ReadToEnd());
		}

		static int ImageSize(string zip, string name)
		{
			using (ZipArchive archive = ZipFile.OpenRead(zip))
			using (var bytes = new MemoryStream())
			{
				archive.GetEntry(name).Open().CopyTo(bytes);
				var texture = new Texture2D(2, 2);
				Assert.True(texture.LoadImage(bytes.ToArray()));
				return texture.width;
			}
		}

		// ---- 3. Edit a board and save it ----

		static Transform Placed(string path) { return Host.Player.Find(path).transform; }

		static string Complexity(float percent) { return (percent / 100f).ToString("P2"); }

		/// <summary>The board editor, opened from the board list by that button (a board's LoadButton, or NewButton).</summary>
		static Game OpenBoard(Server server, string data, string button)
		{
			Game game = Editor(server, data);
			game.Click("EditorSplash/MultiButton");
			game.Click("MultiSelect/" + button);
			Assert.True(game.Reach("MultiEditor"));
			return game;
		}

		[Fact]
		public void BoardIsEditedWithTheMenusKeysGizmoContextMenuAndTrash_LeavingSavesALocalCopy() { Run(nameof(BoardEditFlow)); }

		static void BoardEditFlow(Server server, string data)
		{
			Game game = OpenBoard(server, data, "EntryGrid/play-bumpers/LoadButton");
			Assert.Equal("bumpers", game.Text("MultiEditor/DataMenu/ItemIdInput"));
			Assert.Equal(new Vector3(-1.5f, 0.2f, 0f), Placed("play-bumpers/Obstacles/JetBumper").localPosition);
			Assert.True(game.RunUntil(() => game.Text("MultiEditor/ComplexityBar/Label") == Complexity(6 + 2)));

			// A darble dragged in from its menu lands where it is dropped, snapped to the grid, then moves with the keys.
			Host.Player.Command("drag MultiEditor/CyvavelMenu/Grid/Darble/Draggable 460 740");
			Transform darble = CyvavelMenu.Cyvavel["Darble"][1].transform;
			Assert.Equal(new Vector3(1f, 0.25f, 1f), darble.localPosition);
			Host.Player.Command("key D");
			Assert.Equal(1f + SettingsMenu.PositionSnapValue, darble.localPosition.x, 3);
			Assert.True(game.RunUntil(() => game.Text("MultiEditor/ComplexityBar/Label") == Complexity(6 + 2 + 2)));

			// A magnet: turned with the keys and the context menu, moved with the gizmo, then thrown away.
			Host.Player.Command("drag MultiEditor/ObstaclesMenu/Grid/Magnet/Draggable 360 640");
			Transform magnet = Placed("play-bumpers/Obstacles/Magnet");
			Assert.Equal(new Vector3(0f, 0.1f, 0f), magnet.localPosition);
			Host.Player.Command("key E");
			Assert.Equal(SettingsMenu.RotationSnapValue, magnet.localEulerAngles.y, 3);
			Host.Player.Command("rclick play-bumpers/Obstacles/Magnet");
			game.Click("ContextMenuPopup(Clone)/OptionGrid/02 Rotate Clockwise (90)");
			Assert.Equal(SettingsMenu.RotationSnapValue + 90f, magnet.localEulerAngles.y, 3);
			Host.Player.Command("key Alpha1");
			game.Click("play-bumpers/Obstacles/Magnet");
			Host.Player.Command("drag GizmoAxis(Clone)/AxisX 400 640");
			Assert.True(magnet.localPosition.x > 1f);
			Assert.True(game.RunUntil(() => game.Text("MultiEditor/ComplexityBar/Label") == Complexity(6 + 2 + 2 + 5)));
			game.Click("MultiEditor/TrashButton");
			Assert.True(game.RunUntil(() => Host.Player.Find("play-bumpers/Obstacles/Magnet") == null));
			Assert.True(game.RunUntil(() => game.Text("MultiEditor/ComplexityBar/Label") == Complexity(6 + 2 + 2)));

			game.Type("MultiEditor/DataMenu/ItemIdInput", "mine");
			game.Type("MultiEditor/DataMenu/NameInput", "Mine");
			game.Click("MultiEditor/SettingsMenu/ExitButton");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/ArceeConfirmPopup(Clone)/BodyLabel") == "Save local copy before exiting?"));
			game.Click("PopupManager/ArceeConfirmPopup(Clone)/Button1");
			Assert.True(game.Reach("MultiSelect"));
			Assert.NotNull(Host.Player.Find("MultiSelect/EntryGrid/play-mine/LocalRootWidget"));
			JSONObject saved = new JSONObject(File.ReadAllText(Path.Combine(DataRepo(data), "multifields/play-mine.json")));
			Assert.Equal("Mine", saved["data"].Get("name", ""));
			Assert.Equal(1f + SettingsMenu.PositionSnapValue, saved["darble"]["Darble"].list[1]["pos"].Get("x", 0f), 3);
			Assert.Equal(-1.5f, saved["obstacle"]["JetBumper"].list[0]["pos"].Get("x", 0f));
			Assert.Empty(saved["obstacle"]["Magnet"].list);
			Assert.Equal(-3.5f, saved["spawn"]["spawn1"].Get("z", 0f));
			Assert.Equal(1.8f, saved["ui"]["multiPlayer2"].Get("x", 0f));
			Assert.Equal(new[] { "play-diamond", "play-bumpers" }, Index(data, "multifields"));
			Assert.Empty(game.Exceptions);
		}

		[Fact]
		public void SnapSettingsAreKeptForTheNextStart() { Run(nameof(SnapSettingFlow)); Run(nameof(SnapKeptFlow)); }


		static void SnapSettingFlow(Server server, string data)
		{
			Game game = OpenBoard(server, data, "NewButton");
			game.Type("MultiEditor/SettingsMenu/MoveSnapSlider", "0.2105");
			Assert.Equal("0.25", game.Text("MultiEditor/SettingsMenu/MoveSnapLabel"));
			game.Click("MultiEditor/SettingsMenu/RotateSnapToggle");
			Assert.Equal(0, PlayerPrefs.GetInt("RotationSnapping", 1));
		}

		static void SnapKeptFlow(Server server, string data)
		{
			Game game = OpenBoard(server, data, "NewButton");
			Assert.Equal("0.25", game.Text("MultiEditor/SettingsMenu/MoveSnapLabel"));
			Host.Player.Command("drag MultiEditor/ObstaclesMenu/Grid/JetBumper/Draggable 400 700");
			Transform bumper = Placed("PlayfieldRoot(Clone)/Obstacles/JetBumper");
			Assert.Equal(new Vector3(0.25f, 0.2f, 0.5f), bumper.localPosition);
			Host.Player.Command("key A");
			Assert.Equal(0f, bumper.localPosition.x, 3);
			Host.Player.Command("key Q");
			Assert.Equal(355f, bumper.localEulerAngles.y, 3);
		}

		// ---- 4. Validate and playtest a board ----

		static void AssertBoardError(Game game, string error)
		{
			game.Click("MultiEditor/ValidateButton");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/DialogPopup(Clone)/BodyLabel") != null), string.Join("\n", game.Log));
			Assert.Equal("The current layout has the following error:\n" + error, game.Text("PopupManager/DialogPopup(Clone)/BodyLabel"));
			game.Click("PopupManager/DialogPopup(Clone)/Button1");
			Assert.True(game.RunUntil(() => Host.Player.Find("PopupManager/DialogPopup(Clone)") == null));
		}

		[Fact]
		public void ValidationListsTheBoardsErrors_AValidBoardIsExportedForThePlaytest() { Run(nameof(ValidateFlow)); }

		static void ValidateFlow(Server server, string data)
		{
			Game game = OpenBoard(server, data, "EntryGrid/play-bumpers/LoadButton");

			game.Type("MultiEditor/DataMenu/ItemIdInput", "board-id");
			AssertBoardError(game, "Playfield has invalid board ID: \"play-board-id\".");
			game.Type("MultiEditor/DataMenu/ItemIdInput", "bumpers");

			foreach (string point in new[] { "360 640", "360 400", "600 400" })
				Host.Player.Command("drag MultiEditor/ObstaclesMenu/Grid/JetBumper/Draggable " + point);
			AssertBoardError(game, "Instances of JetBumper exceed maximum of 3");
			Host.Player.Command("key Delete");

			Host.Player.Command("drag MultiEditor/ObstaclesMenu/Grid/Warp/Draggable 200 1000");
			AssertBoardError(game, "Warps must be placed in pairs.");
			Host.Player.Command("drag MultiEditor/ObstaclesMenu/Grid/Magnet/Draggable 600 900");
			AssertBoardError(game, "Warp and \"Magnet\" are incompatible on the same field.");
			Host.Player.Command("key Delete");
			Host.Player.Command("drag MultiEditor/ObstaclesMenu/Grid/Warp/Draggable 520 1000");
			Host.Player.Command("drag MultiEditor/ObstaclesMenu/Grid/Warp/Draggable 520 250");
			AssertBoardError(game, "Only 2 warps can be placed on a field.");
			Host.Player.Command("key Delete");

			game.Click("play-bumpers/Darbles/Darble");
			Host.Player.Command("key Delete");
			AssertBoardError(game, "Playfield has too few cyvavel.");
			Host.Player.Command("drag MultiEditor/CyvavelMenu/Grid/Darble/Draggable 460 740");

			game.Click("MultiEditor/ValidateButton");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/ConfirmPopup(Clone)/TitleLabel") == "Are you ready to playtest this field layout?"));
			JSONObject exported = DataStore.Get<JSONObject>("levelLoad");
			Assert.Equal("play-bumpers", exported["data"].Get("itemId", ""));
			Assert.Equal((3, 2, 1), (exported["obstacle"]["JetBumper"].list.Count, exported["obstacle"]["Warp"].list.Count, exported["darble"]["Darble"].list.Count));
			Assert.Empty(game.Exceptions);
		}

		[Fact]
		public void PlaytestPlaysTheBoardAgainstTheBot_ItsEndSavesTheBoardAndIndexLine() { Run(nameof(PlaytestFlow)); }

		static void PlaytestFlow(Server server, string data)
		{
			Game game = OpenBoard(server, data, "EntryGrid/play-bumpers/LoadButton");
			Host.Player.Command("drag play-bumpers/Darbles/Darble 360 640");
			game.Click("MultiEditor/ValidateButton");

			// The editor start loads no asset host: the test shooter's assets are where the game keeps a downloaded shooter.
			using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(DataRepo(data), "shooters/shoot-optico-a.zip")))
				zip.ExtractToDirectory(AssetCacheManager.GetCachePath(typeof(ShooterData), "shoot-optico-a", 1));
			game.Click("PopupManager/ConfirmPopup(Clone)/Button1");
			Assert.True(game.Reach("PlayfieldPlaytest"));
			Assert.True(game.RunUntil(() => GameManager.Instance.GetLocalPlayer()?.GetComponent<ShooterInputLocal>()?.InputActive == true), string.Join("\n", game.Log));
			Assert.Equal(("You", "Bot"), (GameManager.Instance.Game.players[0].name, GameManager.Instance.Game.players[1].name));
			Host.Player.Command("drag 360 600 360 344 10");

			Assert.True(game.RunUntil(() => game.Text("PopupManager/ConfirmPopup(Clone)/TitleLabel") == "Playtest Complete\nSave the board to cyvavel-data?", 5000), string.Join("\n", game.Log));
			game.Click("PopupManager/ConfirmPopup(Clone)/Button1");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/ConfirmPopup(Clone)/TitleLabel") == "Update Multifields Index?"));
			game.Click("PopupManager/ConfirmPopup(Clone)/Button1");
			Assert.True(game.Reach("MultiEditor"));
			JSONObject index = new JSONObject(File.ReadAllText(Path.Combine(DataRepo(data), "data/multifields.json")))["multifields"];
			Assert.Equal(2u, index.list.Find(b => b.Get("itemId", "") == "play-bumpers").Get("version", 0u));
			Assert.Equal(2, index.list.Count);
			JSONObject saved = new JSONObject(File.ReadAllText(Path.Combine(DataRepo(data), "multifields/play-bumpers.json")));
			Assert.Equal(new Vector3(0f, 0.25f, 0f), JSONUtils.ReadVector3(saved["darble"]["Darble"].list[0]["pos"]));
			Assert.Empty(game.Exceptions);
		}

		// ---- 5. Edit a shooter and save its assets ----

		[Fact]
		public void NewShooterIsEditedAndSavedWithItsSpritesAndZips_StatsKeepTheirMinimums() { Run(nameof(NewShooterFlow)); }

		static void NewShooterFlow(Server server, string data)
		{
			Game game = Editor(server, data);
			string source = Path.GetFullPath(Path.Combine(ShootersRepo(data), "shooters", "optico")), shooters = Path.Combine(DataRepo(data), "shooters");
			game.Click("EditorSplash/ShooterEditorButton");
			game.Click("ShooterSelect/NewButton");
			Assert.True(game.Reach("ShooterEditor"));
			Assert.True(game.RunUntil(() => !Host.Player.Find("ShooterEditor/SaveDataButton").GetComponent<UIButton>().isEnabled));
			game.Type("ShooterEditor/ItemIdInput", "test");
			game.Type("ShooterEditor/ModelSelectList", "shooter");
			Assert.True(game.Shows("ShooterEditor/StatsWindow"));

			game.Type("ShooterEditor/StatsWindow/NameInput", "Tester");
			game.Type("ShooterEditor/StatsWindow/CostInput", "25");
			game.Click("ShooterEditor/StatsWindow/CubeCostToggle");
			game.Type("ShooterEditor/StatsWindow/SpecialPopupList", "Black Hole");
			game.Click("ShooterEditor/StatsWindow/ChargeSlider/BackgroundParent/Pip3");
			game.Type("ShooterEditor/StatsWindow/MassInput", "2");
			game.Type("ShooterEditor/StatsWindow/SpeedInput", "10");
			game.Type("ShooterEditor/StatsWindow/StarsInput", "3");
			game.Click("ShooterEditor/StatsWindow/CrystalToggle");

			foreach (string window in new[] { "OpenedMatWindow", "ClosedMatWindow" })
			{
				game.Click("ShooterEditor/" + window + "/AutoLoadButton");
				Host.Player.Command("pick " + source);
			}
			game.Type("ShooterEditor/OpenedMatWindow/ShininessSlider", "0.25");
			game.Click("ShooterEditor/OpenedMatWindow/ColorSample");
			game.Type("ColorPicker(Clone)/GreenSlider", "0");
			game.Type("ColorPicker(Clone)/BlueSlider", "0");
			game.Click("ColorPicker(Clone)/SubmitButton");
			game.Click("ShooterEditor/IconTexture");
			Host.Player.Command("pick " + Path.Combine(source, "optico_open.png"));
			game.Click("ShooterEditor/IconTexture");
			Host.Player.Command("pick " + Path.Combine(source, "optico_closed.png"));
			Assert.Equal(Png(32), File.ReadAllBytes(Path.Combine(source, "optico_open.png")));
			game.Click("ShooterEditor/PortraitTexture");
			Host.Player.Command("pick " + Path.Combine(source, "optico_open.png"));

			Assert.True(game.RunUntil(() => Host.Player.Find("ShooterEditor/SaveDataButton").GetComponent<UIButton>().isEnabled));
			game.Click("ShooterEditor/SaveDataButton");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/ConfirmPopup(Clone)/TitleLabel") == "Update Shooters Index?"));
			game.Click("PopupManager/ConfirmPopup(Clone)/Button1");
			Assert.True(game.RunUntil(() => Index(data, "shooters").Contains("shoot-test")));
			JSONObject saved = new JSONObject(File.ReadAllText(Path.Combine(shooters, "shoot-test.json")));
			Assert.Equal(("Tester", "shooter", 25u, true, 3u), (saved.Get("name", ""), saved.Get("modelName", ""), saved.Get("cost", 0u), saved.Get("premium", false), saved.Get("stars", 0u)));
			Assert.Equal((2, 3u, 5f, 15f, true), (saved.Get("special", 0), saved.Get("chargeRequired", 0u), saved.Get("mass", 0f), saved.Get("maxSpeed", 0f), saved.Get("crystal", false)));

			game.Click("ShooterEditor/SaveAssetsButton");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/DialogPopup(Clone)/TitleLabel") == "Save Complete"), string.Join("\n", game.Log));
			Assert.Equal(File.ReadAllBytes(Path.Combine(source, "optico_closed.png")), File.ReadAllBytes(Path.Combine(shooters, "shoot-test.png")));
			Assert.Equal(File.ReadAllBytes(Path.Combine(source, "optico_open.png")), File.ReadAllBytes(Path.Combine(shooters, "shoot-test_open.png")));
			JSONObject opened = Entry(Path.Combine(shooters, "shoot-test.zip"), "opened-mat.json");
			Assert.Equal(0.25f, opened.Get("_Shininess", 0f));
			Assert.Equal(Color.red, JSONUtils.ReadColor(opened.GetField("_IllumColor")));
			Assert.Equal((2048, 1024), (ImageSize(Path.Combine(shooters, "shoot-test.zip"), "opened_texture.jpg"), ImageSize(Path.Combine(shooters, "shoot-test.zip"), "closed_emission.jpg")));
			Assert.Equal((512, 256), (ImageSize(Path.Combine(shooters, "shoot-test_lo.zip"), "opened_texture.jpg"), ImageSize(Path.Combine(shooters, "shoot-test_lo.zip"), "closed_emission.jpg")));
			Assert.True(File.Exists(Path.Combine(Application.temporaryCachePath, "AssetStaging/shoot-test/closed-mat.json")));

			// A texture picked into a material window and deleted there stays in the folder it was picked from.
			game.Click("ShooterEditor/OpenedMatWindow/HeightTexPreview");
			Host.Player.Command("pick " + Path.Combine(source, "optico_height.jpg"));
			Host.Player.Command("rclick ShooterEditor/OpenedMatWindow/HeightTexPreview");
			game.Click("ContextMenuPopup(Clone)/OptionGrid/00 DELETE");
			Assert.True(File.Exists(Path.Combine(source, "optico_height.jpg")));
			Assert.Empty(game.Exceptions);
		}

		// ---- 6. Rebuild shooter assets from source art ----

		[Fact]
		public void UpdateFromSourceRewritesTheSpritesAndZips_BatchUpdateAsksForTheSourcesItCannotFind() { Run(nameof(UpdateFromSourceFlow)); }

		static void UpdateFromSourceFlow(Server server, string data)
		{
			Game game = Editor(server, data);
			string source = Path.Combine(ShootersRepo(data), "shooters", "optico"), shooters = Path.Combine(DataRepo(data), "shooters");
			game.Click("EditorSplash/ShooterEditorButton");
			game.Click("ShooterSelect/EntryGrid/shoot-optico-a/UpdateFromSourceButton");
			game.Click("PopupManager/ConfirmPopup(Clone)/Button1");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/ToastPopup(Clone)/TitleLabel") == "Files Updated Successfully\nIndex Updated"), string.Join("\n", game.Log));
			Assert.Equal(File.ReadAllBytes(Path.Combine(source, "optico_closed.png")), File.ReadAllBytes(Path.Combine(shooters, "shoot-optico-a.png")));
			Assert.Equal(File.ReadAllBytes(Path.Combine(source, "optico_open.png")), File.ReadAllBytes(Path.Combine(shooters, "shoot-optico-a_open.png")));
			Assert.Equal(0.5f, Entry(Path.Combine(shooters, "shoot-optico-a.zip"), "opened-mat.json").Get("_Shininess", 0f));
			Assert.Equal((2048, 1024), (ImageSize(Path.Combine(shooters, "shoot-optico-a.zip"), "opened_height.jpg"), ImageSize(Path.Combine(shooters, "shoot-optico-a.zip"), "closed_texture.jpg")));
			Assert.Equal((512, 256), (ImageSize(Path.Combine(shooters, "shoot-optico-a_lo.zip"), "opened_height.jpg"), ImageSize(Path.Combine(shooters, "shoot-optico-a_lo.zip"), "closed_texture.jpg")));
			Assert.Equal(2u, new JSONObject(File.ReadAllText(Path.Combine(DataRepo(data), "data/shooters.json")))["shooters"].list[0].Get("version", 0u));

			game.Click("ShooterSelect/BatchUpdateButton");
			game.Click("PopupManager/ConfirmPopup(Clone)/Button1");
			Assert.True(BrowserShows(game, "Select Source folder for Local (shoot-local)", Path.GetFullPath(ShootersRepo(data)) + "/shooters/"), string.Join("\n", game.Log));
			Host.Player.Command("pick");
			Assert.True(BrowserShows(game, "Select Source folder for USA (shoot-flag-usa)", Path.GetFullPath(ShootersRepo(data)) + "/shooters/"));
			Host.Player.Command("pick");
			Assert.True(game.RunUntil(() => game.Text("PopupManager/DialogPopup(Clone)/BodyLabel") == "The asset files for shoot-local, shoot-flag-usa failed to update."));
			Assert.Equal(3u, new JSONObject(File.ReadAllText(Path.Combine(DataRepo(data), "data/shooters.json")))["shooters"].list[0].Get("version", 0u));
		}

		static string[] Shown(string grid)
		{
			return Host.Player.Find(grid).transform.Cast<Transform>().Where(t => t.gameObject.activeSelf).Select(t => t.name).ToArray();
		}
	}
}
