// Stand-in for the game's asset host content: data.zip (the files under stubs/GameServer/Data plus the client's Localization.csv), its version, and the shooter archives.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace GameServer
{
	public sealed class Catalog
	{
		// data file -> the staticVersions key ConfigData reads for it
		static readonly Dictionary<string, string> VERSION_KEYS = new Dictionary<string, string>
		{
			{ "shooters.json", "shooters" }, { "multifields.json", "multifields" }, { "gacha.json", "gacha" },
			{ "store.json", "store" }, { "taunts.json", "taunts" }, { "battle.json", "tiers" }
		};

		/// <summary>The data.zip entries by path (forward slashes).</summary>
		public readonly SortedDictionary<string, byte[]> Files = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
		public readonly byte[] DataZip;
		/// <summary>A hash of the data: the last segment of assetsHost, which the client compares with the version it last unpacked.</summary>
		public readonly int Version;
		public readonly JsonObject StaticVersions = new JsonObject();
		public readonly List<JsonObject> Shooters;
		public readonly List<JsonObject> Taunts;
		/// <summary>config's defaultShooter, and what a new account starts with: the first free, level-1 shooter that is not a flag.</summary>
		public readonly string DefaultShooter = string.Empty;
		public readonly List<string> StarterTaunts = new List<string>();

		readonly Dictionary<string, byte[]> m_ShooterArchives = new Dictionary<string, byte[]>();

		public Catalog(string root)
		{
			string dataDir = Path.Combine(root, "stubs", "GameServer", "Data");
			if (Directory.Exists(dataDir))
			{
				foreach (string file in Directory.GetFiles(dataDir, "*", SearchOption.AllDirectories))
				{
					string path = Path.GetRelativePath(dataDir, file).Replace('\\', '/');
					Files[path] = File.ReadAllBytes(file);
					string key;
					if (VERSION_KEYS.TryGetValue(path, out key))
						StaticVersions[key] = new DateTimeOffset(File.GetLastWriteTimeUtc(file)).ToUnixTimeMilliseconds();
				}
			}
			else
				Server.Log("Catalog() --> no data folder " + dataDir);
			string localization = Path.Combine(root, "002_Assets", "Resources", "Localization.csv");
			if (File.Exists(localization))
				Files["Localization.csv"] = File.ReadAllBytes(localization);

			DataZip = Zip(Files);
			using (IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
			{
				foreach (KeyValuePair<string, byte[]> file in Files)
				{
					hash.AppendData(Encoding.UTF8.GetBytes(file.Key + "\0"));
					hash.AppendData(file.Value);
				}
				Version = Math.Max(1, BitConverter.ToInt32(hash.GetHashAndReset(), 0) & 0x7fffffff);
			}

			Shooters = List("shooters.json", "shooters");
			Taunts = List("taunts.json", "taunts");
			foreach (JsonObject shooter in Shooters)
			{
				if (Number(shooter, "cost", 0) == 0 && Number(shooter, "levelReq", 999) <= 1 && !(Call.Str(shooter, "modelName") ?? string.Empty).Contains("-flag-"))
				{
					DefaultShooter = Call.Str(shooter, "itemId");
					break;
				}
			}
			foreach (JsonObject taunt in Taunts)
			{
				if (Number(taunt, "cost", 0) == 0 && Number(taunt, "levelReq", 999) <= 1)
					StarterTaunts.Add(Call.Str(taunt, "itemId"));
			}
		}

		/// <summary>The folder holding 002_Assets, up from where the program runs.</summary>
		public static string FindRepoRoot()
		{
			for (DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
			{
				if (Directory.Exists(Path.Combine(dir.FullName, "002_Assets")))
					return dir.FullName;
			}
			throw new DirectoryNotFoundException("No folder holding 002_Assets above " + AppContext.BaseDirectory);
		}

		public JsonObject Shooter(string itemId)
		{
			return Shooters.Find(s => Call.Str(s, "itemId") == itemId);
		}

		/// <summary>A file of the asset host, by its path under assetsHost; null if there is none.</summary>
		public byte[] Asset(string path)
		{
			if (path == "data.zip")
				return DataZip;
			if (path.StartsWith("shooters/") && path.EndsWith(".zip"))
			{
				string id = path.Substring(9, path.Length - 13);
				if (id.EndsWith("_lo") && Shooter(id) == null)
					id = id.Substring(0, id.Length - 3);
				return ShooterArchive(id);
			}
			byte[] data;
			if (Files.TryGetValue(path, out data))
				return data;
			return path.EndsWith(".png") || path.EndsWith(".jpg") ? BlankImage : null;
		}

		// Art is absent here, as in the rest of the stand-ins: every image the client asks for is a blank 1x1 PNG.
		static readonly byte[] BlankImage = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

		// shooters/<id>.zip, which ShooterData.DownloadAssets unpacks: the closed and opened material files (from the shooter's
		// "closedMaterial"/"openedMaterial" if it has them) and their textures, blank.
		byte[] ShooterArchive(string itemId)
		{
			JsonObject shooter = Shooter(itemId);
			if (shooter == null)
				return null;
			byte[] archive;
			if (!m_ShooterArchives.TryGetValue(itemId, out archive))
			{
				SortedDictionary<string, byte[]> files = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
				files["closed-mat.json"] = Encoding.UTF8.GetBytes((shooter["closedMaterial"] ?? new JsonObject()).ToJsonString(Server.Printing));
				files["opened-mat.json"] = Encoding.UTF8.GetBytes((shooter["openedMaterial"] ?? new JsonObject()).ToJsonString(Server.Printing));
				files["closed_texture.jpg"] = files["opened_texture.jpg"] = BlankImage;
				m_ShooterArchives[itemId] = archive = Zip(files);
			}
			return archive;
		}

		/// <summary>The objects of a data file's list: the array under field, or the file itself when field is null.</summary>
		public List<JsonObject> List(string file, string field)
		{
			List<JsonObject> items = new List<JsonObject>();
			byte[] data;
			JsonNode json = Files.TryGetValue(file, out data) ? JsonNode.Parse(Encoding.UTF8.GetString(data)) : null;
			JsonArray list = (field == null ? json : json?[field]) as JsonArray;
			if (list != null)
			{
				foreach (JsonNode item in list)
				{
					if (item is JsonObject)
						items.Add(item.AsObject());
				}
			}
			else
				Server.Log("Catalog() --> no \"" + field + "\" list in " + file);
			return items;
		}

		public static double Number(JsonObject json, string name, double fallback)
		{
			JsonValue value = json[name] as JsonValue;
			double number;
			return value != null && value.TryGetValue(out number) ? number : fallback;
		}

		static byte[] Zip(SortedDictionary<string, byte[]> files)
		{
			using (MemoryStream stream = new MemoryStream())
			{
				using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
				{
					foreach (KeyValuePair<string, byte[]> file in files)
					{
						using (Stream entry = zip.CreateEntry(file.Key).Open())
							entry.Write(file.Value, 0, file.Value.Length);
					}
				}
				return stream.ToArray();
			}
		}
	}
}
