// Stand-in for the game's server config routes: config.list (the settings ConfigData.LoadConfig reads) and config.assetsHost.
// The version (the client wants at least its CVersion.minServerVersion, not checked in build mode CUSTOM), the oldest client
// served, the signing key "s", the advertisements, the start popup, the rating and recovery settings are the server's
// state (GameState); botinfo is the first of the bots (Data/bots.json).
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace GameServer
{
	public static class ConfigRoutes
	{
		public static void Add(Server server)
		{
			server.Add("config.list", List, false);
			server.Add("config.assetsHost", AssetsHost, false);
		}

		static Reply List(Call call)
		{
			JsonObject settings = new JsonObject
			{
				["version"] = call.State.ServerVersion,
				["clientMinVersion"] = call.State.ClientMinVersion,
				["s"] = call.State.Sf,
				["advertisements"] = new JsonArray(call.State.Ads.ConvertAll(ad => (JsonNode)ad.DeepClone()).ToArray()),
				["serverDown"] = false,
				["assetsHost"] = call.Server.AssetsHost,
				["defaultShooter"] = call.Catalog.DefaultShooter,
				["staticVersions"] = call.Catalog.StaticVersions.DeepClone(),
				["ratingPromptLevels"] = new JsonArray()
			};
			List<JsonObject> bots = BattleRoutes.Bots(call.Catalog);
			if (bots.Count > 0)
				settings["botinfo"] = new JsonObject { ["oid"] = Call.Str(bots[0], "oid"), ["name"] = Call.Str(bots[0], "name"), ["leadShooter"] = Call.Str(bots[0], "shooter"), ["pict"] = Call.Str(bots[0], "pict") };
			foreach (uint level in call.State.RatingPromptLevels)
				settings["ratingPromptLevels"].AsArray().Add(level);
			settings["recoveryPopupLevel"] = call.State.RecoveryPopupLevel;
			settings["androidStore"] = call.State.AndroidStore;
			// what the invite popups promise: the cyvavel that a friend who registers by the player's link brings (its invite quest)
			JsonObject invite = call.Catalog.List("quests.json", "quests").Find(q => (Call.Str(q, "itemId") ?? string.Empty).StartsWith("quest-invite")
				&& q["starReward"] is JsonObject reward && Call.Str(reward, "rewardType") == "Cyvavel");
			if (invite != null)
			{
				settings["enableRecruitFriendBonus"] = 1;
				settings["recruitFriendBonus"] = Catalog.Number(invite["starReward"].AsObject(), "quantity", 0);
			}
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
