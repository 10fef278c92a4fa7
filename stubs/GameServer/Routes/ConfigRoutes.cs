// Stand-in for the game's server config routes: config.list (the settings ConfigData.LoadConfig reads) and config.assetsHost.
using System.Text.Json.Nodes;

namespace GameServer
{
	public static class ConfigRoutes
	{
		/// <summary>The version this server reports; the client wants at least its CVersion.minServerVersion (not checked in build mode CUSTOM).</summary>
		public const string SERVER_VERSION = "1.0.1085";

		public static void Add(Server server)
		{
			server.Add("config.list", List, false);
			server.Add("config.assetsHost", AssetsHost, false);
		}

		static Reply List(Call call)
		{
			JsonObject settings = new JsonObject
			{
				["version"] = SERVER_VERSION,
				["clientMinVersion"] = "0",
				["serverDown"] = false,
				["assetsHost"] = call.Server.AssetsHost,
				["defaultShooter"] = call.Catalog.DefaultShooter,
				["staticVersions"] = call.Catalog.StaticVersions.DeepClone(),
				["ratingPromptLevels"] = new JsonArray()
			};
			foreach (uint level in call.State.RatingPromptLevels)
				settings["ratingPromptLevels"].AsArray().Add(level);
			settings["recoveryPopupLevel"] = call.State.RecoveryPopupLevel;
			settings["androidStore"] = call.State.AndroidStore;
			if (call.State.StartPopup != null)
				settings["startPopup"] = call.State.StartPopup.DeepClone();
			return Reply.Ok(new JsonObject { ["settings"] = settings });
		}

		static Reply AssetsHost(Call call)
		{
			return Reply.Ok(new JsonObject { ["assetsHost"] = call.Server.AssetsHost });
		}
	}
}
