// Stand-in for the game's store routes: store.buy (a shooter), taunt.unlock, gacha.buyGacha (a pod's random shooter) and store.redeemIap (a paid cube or cyvavel pack).
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace GameServer
{
	public static class StoreRoutes
	{
		public static void Add(Server server)
		{
			server.Add("store.buy", Buy);
			server.Add("taunt.unlock", UnlockTaunt);
			server.Add("gacha.buyGacha", BuyGacha);
			server.Add("store.redeemIap", RedeemIap);
		}

		// {itemId} -> {user, inventory, shooter}: the shooter's price in its currency, and a new instance of it.
		static Reply Buy(Call call)
		{
			JsonObject shooter = call.Catalog.Shooter(call.Str("itemId"));
			if (shooter == null)
				return Reply.Error(404, "unknownItem", "No shooter " + call.Str("itemId") + " in the store.");
			Reply refused = Pay(call.Account, shooter);
			if (refused != null)
				return refused;
			JsonObject bought = UserRoutes.ShooterJson(call.Account.AddShooter(Call.Str(shooter, "itemId")));
			JsonObject reply = UserRoutes.UserReply(call.Account);
			reply["shooter"] = bought;
			return Reply.Ok(reply);
		}

		// {tauntId} -> {user, inventory}: the pack's price, and the pack owned.
		static Reply UnlockTaunt(Call call)
		{
			string tauntId = call.Str("tauntId");
			JsonObject taunt = call.Catalog.Taunts.Find(t => Call.Str(t, "itemId") == tauntId);
			if (taunt == null)
				return Reply.Error(404, "unknownItem", "No taunt pack " + tauntId + " in the store.");
			if (call.Account.Taunts.Contains(tauntId))
				return Reply.Error(400, "alreadyOwned", "The taunt pack " + tauntId + " is owned already.");
			Reply refused = Pay(call.Account, taunt);
			if (refused != null)
				return refused;
			call.Account.Taunts.Add(tauntId);
			return Reply.Ok(UserRoutes.UserReply(call.Account));
		}

		// {gachaId} -> {user, inventory, wonShooter}: the pod's price, and one of its shooters picked at random.
		static Reply BuyGacha(Call call)
		{
			string gachaId = call.Str("gachaId");
			JsonObject gacha = call.Catalog.List("gacha.json", "gachas").Find(g => Call.Str(g, "itemId") == gachaId);
			JsonArray shooters = gacha == null ? null : gacha["shooters"] as JsonArray;
			if (shooters == null || shooters.Count == 0)
				return Reply.Error(404, "unknownItem", "No pod " + gachaId + " in the store.");
			if (gacha["unlockPlanetStars"] is JsonObject planets)
			{
				foreach (KeyValuePair<string, JsonNode> planet in planets)
				{
					uint stars;
					call.Account.PlanetStars.TryGetValue(planet.Key, out stars);
					if (stars < (double)planet.Value)
						return Reply.Error(400, "podLocked", "The pod " + gachaId + " asks for " + planet.Value + " stars on " + planet.Key + ".");
				}
			}
			Reply refused = Pay(call.Account, gacha);
			if (refused != null)
				return refused;
			string won = (string)shooters[RandomNumberGenerator.GetInt32(shooters.Count)];
			JsonObject wonShooter = UserRoutes.ShooterJson(call.Account.AddShooter(won));
			JsonObject reply = UserRoutes.UserReply(call.Account);
			reply["wonShooter"] = wonShooter;
			return Reply.Ok(reply);
		}

		// {receipt, platform, transactionId, itemId (the pack's store product id), fake} -> {user, inventory}: the pack's
		// "consumable" amount ("cubes:10", "cyvavel:1000") credited, once for each order.
		static Reply RedeemIap(Call call)
		{
			string productId = call.Str("itemId");
			JsonObject pack = call.Catalog.List("store.json", "premium").Find(p => Call.Str(p, "googleId") == productId || Call.Str(p, "appleId") == productId)
				?? call.Catalog.List("store.json", "cyvavel").Find(p => Call.Str(p, "googleId") == productId || Call.Str(p, "appleId") == productId);
			if (pack == null)
				return Reply.Error(400, "unknownProduct", "No pack with the product id " + productId + ".");
			string order = call.Str("transactionId");
			if (string.IsNullOrEmpty(order) || string.IsNullOrEmpty(call.Str("receipt")) || !call.Account.RedeemedOrders.Add(order))
				return Reply.Error(400, "invalidReceipt", "The order " + order + " has no receipt or was redeemed before.");
			string[] consumable = (Call.Str(pack, "consumable") ?? string.Empty).Split(':');
			uint amount = consumable.Length == 2 ? uint.Parse(consumable[1]) : 0;
			if (consumable[0] == "cubes")
				call.Account.Cubes += amount;
			else
				call.Account.Cyvavel += amount;
			return Reply.Ok(UserRoutes.UserReply(call.Account));
		}

		/// <summary>Takes the item's "cost" in cubes if it is "premium", else in cyvavel; an error reply if the account has too little.</summary>
		static Reply Pay(Account account, JsonObject item)
		{
			uint cost = (uint)Catalog.Number(item, "cost", 0);
			bool premium = item["premium"] is JsonValue value && value.TryGetValue(out bool flag) && flag;
			if ((premium ? account.Cubes : account.Cyvavel) < cost)
				return Reply.Error(400, premium ? "notEnoughCubes" : "notEnoughCyvavel", "The price is " + cost + (premium ? " cubes." : " cyvavel."));
			if (premium)
				account.Cubes -= cost;
			else
				account.Cyvavel -= cost;
			return null;
		}
	}
}
