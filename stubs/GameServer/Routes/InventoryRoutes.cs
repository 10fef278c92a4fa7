// Stand-in for the game's inventory routes: user.equipShooterById, user.clearShooter, inventory.repairShooter, store.redeemCollectionReward and store.sell, checking and changing the account's shooters, readyAt times and money.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json.Nodes;

namespace GameServer
{
	public static class InventoryRoutes
	{
		public static void Add(Server server)
		{
			server.Add("user.equipShooterById", EquipShooterById);
			server.Add("user.clearShooter", call =>
			{
				call.Account.LeadInstanceId = null;
				return Reply.Ok(UserRoutes.UserReply(call.Account));
			});
			server.Add("inventory.repairShooter", RepairShooter);
			server.Add("store.redeemCollectionReward", RedeemCollectionReward);
			server.Add("store.sell", Sell);
		}

		// {instanceId}: a shooter of the account's that is not repairing becomes its lead.
		static Reply EquipShooterById(Call call)
		{
			ShooterInstance shooter = call.Account.Shooters.Find(s => s.Id == call.Str("instanceId"));
			if (shooter == null)
				return Reply.Error(400, "shooterNotOwned", "The user has no shooter " + call.Str("instanceId") + ".");
			if (shooter.ReadyAt > GameState.Now)
				return Reply.Error(400, "shooterRepairing", "The shooter is repairing until " + shooter.ReadyAt + ".");
			call.Account.LeadInstanceId = shooter.Id;
			return Reply.Ok(UserRoutes.UserReply(call.Account));
		}

		// {instanceId}: a repairing shooter is made ready for the repair cost of its stars (repairs.json); a shooter whose repair time has passed is ready for nothing.
		static Reply RepairShooter(Call call)
		{
			Account account = call.Account;
			ShooterInstance shooter = account.Shooters.Find(s => s.Id == call.Str("instanceId"));
			if (shooter == null)
				return Reply.Error(400, "shooterNotOwned", "The user has no shooter " + call.Str("instanceId") + ".");
			if (shooter.ReadyAt > GameState.Now)
			{
				JsonObject data = call.Catalog.Shooter(shooter.ShooterId);
				double stars = data == null ? 0 : Catalog.Number(data, "stars", 0);
				JsonObject repair = DataList(call, "repairs.json", "repairs").Find(r => Catalog.Number(r, "stars", -1) == stars);
				JsonObject cost = repair == null ? null : repair["cost"] as JsonObject;
				if (cost == null)
					return Reply.Error(400, "noRepair", "There is no repair for " + stars + " stars.");
				bool premium = cost["premium"] != null;
				uint price = (uint)Catalog.Number(cost, premium ? "premium" : "cyvavel", 0);
				if ((premium ? account.Cubes : account.Cyvavel) < price)
					return Reply.Error(400, premium ? "notEnoughPremium" : "notEnoughCyvavel", "The repair costs " + price + ".");
				if (premium)
					account.Cubes -= price;
				else
					account.Cyvavel -= price;
			}
			shooter.ReadyAt = 0;
			return Reply.Ok(UserRoutes.UserReply(account));
		}

		// {collectionId}: once, when the account owns every shooter of the collection, its reward shooters are added.
		static Reply RedeemCollectionReward(Call call)
		{
			Account account = call.Account;
			string id = call.Str("collectionId");
			JsonObject collection = DataList(call, "collections.json", "collections").Find(c => Call.Str(c, "itemId") == id);
			if (collection == null)
				return Reply.Error(400, "unknownCollection", "There is no collection " + id + ".");
			if (account.CollectionsCompleted.Contains(id))
				return Reply.Error(400, "alreadyRedeemed", "The reward of " + id + " was already redeemed.");
			foreach (JsonNode shooterId in Array(collection, "shooters"))
				if (!account.Shooters.Exists(s => s.ShooterId == (string)shooterId))
					return Reply.Error(400, "collectionIncomplete", "The user does not own " + shooterId + ".");
			account.CollectionsCompleted.Add(id);
			JsonArray rewards = new JsonArray();
			foreach (JsonNode shooterId in Array(collection, "reward"))
				rewards.Add(account.AddShooter((string)shooterId).Id);
			JsonObject reply = UserRoutes.UserReply(account);
			reply["rewards"] = rewards;
			return Reply.Ok(reply);
		}

		// {itemId, quantity}: that many copies, the lead last, are taken; the shooter's cost (cubes if premium, else cyvavel) is paid for each.
		static Reply Sell(Call call)
		{
			Account account = call.Account;
			string itemId = call.Str("itemId");
			JsonObject data = call.Catalog.Shooter(itemId ?? string.Empty);
			double quantity = Catalog.Number(call.Body, "quantity", 0);
			List<ShooterInstance> owned = account.Shooters.FindAll(s => s.ShooterId == itemId);
			if (data == null || quantity < 1 || quantity != Math.Floor(quantity))
				return Reply.Error(400, "badRequest", "Nothing to sell.");
			if (owned.Count < quantity)
				return Reply.Error(400, "notEnoughShooters", "The user owns " + owned.Count + " of " + itemId + ".");
			owned.Sort((a, b) => (a.Id == account.LeadInstanceId).CompareTo(b.Id == account.LeadInstanceId));
			for (int i = 0; i < quantity; i++)
			{
				account.Shooters.Remove(owned[i]);
				if (owned[i].Id == account.LeadInstanceId)
					account.LeadInstanceId = null;
			}
			uint price = (uint)(Catalog.Number(data, "cost", 0) * quantity);
			if (data["premium"] is JsonValue premium && premium.GetValue<bool>())
				account.Cubes += price;
			else
				account.Cyvavel += price;
			return Reply.Ok(UserRoutes.UserReply(account));
		}

		static List<JsonObject> DataList(Call call, string file, string field)
		{
			byte[] bytes;
			JsonObject json = call.Catalog.Files.TryGetValue(file, out bytes) ? Server.ParseObject(Encoding.UTF8.GetString(bytes)) : null;
			List<JsonObject> items = new List<JsonObject>();
			foreach (JsonNode item in Array(json, field))
				if (item is JsonObject)
					items.Add(item.AsObject());
			return items;
		}

		static JsonArray Array(JsonObject json, string field)
		{
			return json != null && json[field] is JsonArray array ? array : new JsonArray();
		}
	}
}
