// Stand-in for the game's home and account routes: the invite link and message, renaming, the language, the rating, queued star
// rewards and quests redeemed, the Facebook and Google Play sign-ins linked to accounts, and a recovery email added to a guest.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json.Nodes;

namespace GameServer
{
	public static class AccountRoutes
	{
		public static void Add(Server server)
		{
			server.Add("user.inviteLink", call => Reply.Ok(new JsonObject { ["landingLink"] = InviteLink(call), ["challengeLink"] = InviteLink(call) }));
			server.Add("user.inviteMessage", call => Reply.Ok(new JsonObject
			{
				["message"] = call.Account.Name + " invites you to play Darbles: " + InviteLink(call),
				["link"] = InviteLink(call)
			}));
			server.Add("user.setName", SetName);
			server.Add("user.updateLang", call =>
			{
				call.Account.Language = call.Str("language") ?? string.Empty;
				return Reply.Ok(new JsonObject { ["language"] = call.Account.Language });
			});
			server.Add("user.setReviewed", call =>
			{
				call.Account.Reviewed = true;
				return Reply.Ok(UserRoutes.UserReply(call.Account));
			});
			server.Add("store.redeemRewards", RedeemRewards);
			server.Add("store.redeemQuest", RedeemQuest);
			server.Add("reg.checkFB", call => Reply.Ok(new JsonObject { ["available"] = Find(call.State, a => a.FacebookId, call.Str("facebookId")) == null }), false);
			server.Add("reg.createFB", call => CreateLinked(call, call.Str("email")), false);
			server.Add("reg.createFBNoEmail", call => CreateLinked(call, null), false);
			server.Add("reg.loginFacebook", call => LoggedIn(call, Find(call.State, a => a.FacebookId, call.Str("facebookId"))), false);
			server.Add("reg.addFacebookId", AddFacebookId, false);
			server.Add("user.addFBPict", call =>
			{
				call.Account.Pict = call.Str("url") ?? string.Empty;
				return Reply.Ok(UserRoutes.UserReply(call.Account));
			});
			server.Add("reg.checkGP", call =>
			{
				Account holder = Find(call.State, a => a.GooglePlayId, call.Str("googleplayId"));
				return Reply.Ok(new JsonObject { ["available"] = holder == null, ["oid"] = holder == null ? string.Empty : holder.Oid });
			}, false);
			server.Add("reg.addGoogleplayId", AddGoogleplayId, false);
			server.Add("reg.gpCreate", GpCreate, false);
			server.Add("reg.gpLogin", call => LoggedIn(call, Find(call.State, a => a.GooglePlayId, call.Str("googleplayId"))), false);
			server.Add("reg.addEmail", AddEmail);
		}

		/// <summary>The player's invite: the link that opens the game on the invite (DeepLinker's user invite).</summary>
		static string InviteLink(Call call)
		{
			return "cyvavel://ui/" + call.Account.Oid;
		}

		static Account Find(GameState state, Func<Account, string> key, string value)
		{
			foreach (Account account in state.Accounts.Values)
			{
				if (!string.IsNullOrEmpty(value) && key(account) == value)
					return account;
			}
			return null;
		}

		// {oid, name} -> {name}; a name is refused as reg.guestCreate refuses it.
		static Reply SetName(Call call)
		{
			string name = (call.Str("name") ?? string.Empty).Trim();
			if (name.Length == 0 || name.Length > RegRoutes.NAME_LIMIT || name.Contains("@"))
				return Reply.Error(400, "nameInvalid", "That name can't be used.");
			Account holder = call.State.FindByName(name);
			if (holder != null && holder != call.Account)
				return Reply.Error(400, "nameTaken", "That name is taken.");
			call.Account.Name = name;
			JsonObject reply = UserRoutes.UserReply(call.Account);
			reply["name"] = name;
			return Reply.Ok(reply);
		}

		/// <summary>Credits one reward (a StarReward object) to the account; a pod gives one of its shooters, which goes into gachaShooters.</summary>
		static void Credit(Call call, JsonObject reward, JsonArray gachaShooters)
		{
			int quantity = (int)Catalog.Number(reward, "quantity", 0);
			string itemId = Call.Str(reward, "itemId");
			switch (Call.Str(reward, "rewardType"))
			{
				case "Cyvavel":
					call.Account.Cyvavel += (uint)quantity;
					break;
				case "Premium":
				case "Cubez":
					call.Account.Cubes += (uint)quantity;
					break;
				case "Shooter":
					call.Account.AddShooter(itemId);
					break;
				case "Gacha":
					JsonArray shooters = CatalogItem(call, "gacha.json", "gachas", itemId)?["shooters"] as JsonArray;
					if (shooters == null || shooters.Count == 0)
						break;
					ShooterInstance won = call.Account.AddShooter((string)shooters[Random.Shared.Next(shooters.Count)]);
					gachaShooters.Add(new JsonObject { ["id"] = won.Id, ["shooterId"] = won.ShooterId });
					break;
			}
		}

		static JsonArray CatalogList(Call call, string file, string list)
		{
			byte[] data;
			JsonObject json = call.Catalog.Files.TryGetValue(file, out data) ? Server.ParseObject(Encoding.UTF8.GetString(data)) : null;
			return json?[list] as JsonArray ?? new JsonArray();
		}

		static JsonObject CatalogItem(Call call, string file, string list, string itemId)
		{
			foreach (JsonNode item in CatalogList(call, file, list))
			{
				if (item is JsonObject found && Call.Str(found, "itemId") == itemId)
					return found;
			}
			return null;
		}

		// {} -> every queued star reward credited once: {user, inventory, gachaShooters}
		static Reply RedeemRewards(Call call)
		{
			JsonArray gachaShooters = new JsonArray();
			foreach (JsonObject reward in call.Account.QueuedStarRewards)
				Credit(call, reward, gachaShooters);
			call.Account.QueuedStarRewards.Clear();
			JsonObject reply = UserRoutes.UserReply(call.Account);
			reply["gachaShooters"] = gachaShooters;
			return Reply.Ok(reply);
		}

		// {questId} -> the reward of a complete quest, credited once: {user, inventory}
		static Reply RedeemQuest(Call call)
		{
			string questId = call.Str("questId");
			JsonObject quest = CatalogItem(call, "quests.json", "quests", questId);
			if (quest == null)
				return Reply.Error(404, "questNotFound", "No quest " + questId + ".");
			int progress;
			call.Account.QuestProgress.TryGetValue(questId, out progress);
			if (progress < Catalog.Number(quest, "maxProgress", 1) || call.Account.QuestsCompleted.Contains(questId))
				return Reply.Error(400, "questNotComplete", "The quest " + questId + " is not complete.");
			Credit(call, quest["starReward"] as JsonObject ?? new JsonObject(), new JsonArray());
			if (quest["repeatable"] is JsonValue repeatable && repeatable.GetValue<bool>())
				call.Account.QuestProgress[questId] = 0;
			else
				call.Account.QuestsCompleted.Add(questId);
			return Reply.Ok(UserRoutes.UserReply(call.Account));
		}

		/// <summary>A new account that came by a player's invite link (the inviteUrl a registration carries: the link that opened the
		/// game, as DeepLinker trims it, "ui/&lt;oid&gt;") advances that player's invite quests.</summary>
		public static void Invited(Call call)
		{
			string[] link = (call.Str("inviteUrl") ?? string.Empty).Split('/');
			Account inviter;
			if (link.Length < 2 || link[0] != "ui" || !call.State.Accounts.TryGetValue(link[1], out inviter))
				return;
			foreach (JsonNode quest in CatalogList(call, "quests.json", "quests"))
			{
				string questId = Call.Str(quest.AsObject(), "itemId") ?? string.Empty;
				if (questId.StartsWith("quest-invite"))
					inviter.QuestProgress[questId] = (inviter.QuestProgress.TryGetValue(questId, out int progress) ? progress : 0) + 1;
			}
		}

		/// <summary>A player with no shooter ready to play (none, or all under repair) gets the starting shooter again, equipped: the answer says freeShooter.</summary>
		public static bool FreeShooter(Call call)
		{
			long now = GameState.Now;
			if (call.Account.Shooters.Exists(s => s.ReadyAt <= now) || string.IsNullOrEmpty(call.Catalog.DefaultShooter))
				return false;
			call.Account.LeadInstanceId = call.Account.AddShooter(call.Catalog.DefaultShooter).Id;
			return true;
		}

		/// <summary>The fields of the user object that these routes keep (User.ReadUserObject reads them).</summary>
		public static void AddUserFields(JsonObject user, Account account)
		{
			JsonArray rewards = new JsonArray();
			foreach (JsonObject reward in account.QueuedStarRewards)
				rewards.Add(reward.DeepClone());
			JsonObject progress = new JsonObject();
			foreach (KeyValuePair<string, int> quest in account.QuestProgress)
				progress[quest.Key] = quest.Value;
			JsonArray completed = new JsonArray();
			foreach (string quest in account.QuestsCompleted)
				completed.Add(quest);
			user["queuedStarRewards"] = rewards;
			user["questProgress"] = progress;
			user["questsCompleted"] = completed;
			user["facebookId"] = account.FacebookId;
			user["googlePlayId"] = account.GooglePlayId;
			user["reviewed"] = account.Reviewed;
		}

		// reg.createFB {facebookId, facebookToken, email, name, picture}, reg.createFBNoEmail {facebookId, facebookToken, name, picture} -> {success, password, user}
		static Reply CreateLinked(Call call, string email)
		{
			string facebookId = call.Str("facebookId");
			if (string.IsNullOrEmpty(facebookId) || Find(call.State, a => a.FacebookId, facebookId) != null)
				return Reply.Error(400, "fbIdTaken", "This Facebook account is already linked.");
			if (email != null && call.State.FindByEmail(email) != null)
				return Reply.Error(400, "emailTaken", "An account with this email already exists.");
			Account account = call.State.CreateAccount(RegRoutes.FreeName(call.State, call.Str("name") ?? "Player"), email == null ? null : email.Trim().ToLowerInvariant(), null, call.Catalog);
			account.FacebookId = facebookId;
			account.Pict = call.Str("picture") ?? string.Empty;
			return Reply.Ok(new JsonObject { ["success"] = true, ["password"] = account.Password, ["user"] = UserRoutes.UserJson(account) });
		}

		// {facebookId, facebookToken, email, oid, pict} -> the account of that oid (or of that email) linked to the Facebook user
		static Reply AddFacebookId(Call call)
		{
			string facebookId = call.Str("facebookId");
			Account account;
			if (!call.State.Accounts.TryGetValue(call.Str("oid") ?? string.Empty, out account))
				account = call.State.FindByEmail(call.Str("email"));
			if (account == null)
				return Reply.Error(404, "userNotFound", "No account found.");
			if (string.IsNullOrEmpty(facebookId) || Find(call.State, a => a.FacebookId, facebookId) != null || !string.IsNullOrEmpty(account.FacebookId))
				return Reply.Error(400, "fbIdTaken", "This Facebook account is already linked.");
			account.FacebookId = facebookId;
			if (string.IsNullOrEmpty(account.Pict))
				account.Pict = call.Str("pict") ?? string.Empty;
			return Reply.Ok(UserRoutes.UserReply(account));
		}

		// {googleplayId, oid, pict} -> the account linked to that Google Play player
		static Reply AddGoogleplayId(Call call)
		{
			string googleplayId = call.Str("googleplayId");
			Account account;
			if (!call.State.Accounts.TryGetValue(call.Str("oid") ?? string.Empty, out account))
				return Reply.Error(404, "userNotFound", "No account found.");
			if (string.IsNullOrEmpty(googleplayId) || Find(call.State, a => a.GooglePlayId, googleplayId) != null || !string.IsNullOrEmpty(account.GooglePlayId))
				return Reply.Error(400, "gpIdTaken", "This Google Play account is already linked.");
			account.GooglePlayId = googleplayId;
			return Reply.Ok(UserRoutes.UserReply(account));
		}

		// {googleplayId, username, picture} -> {success, password, user}
		static Reply GpCreate(Call call)
		{
			string googleplayId = call.Str("googleplayId");
			if (string.IsNullOrEmpty(googleplayId) || Find(call.State, a => a.GooglePlayId, googleplayId) != null)
				return Reply.Error(400, "gpIdTaken", "This Google Play account is already linked.");
			Account account = call.State.CreateAccount(RegRoutes.FreeName(call.State, call.Str("username") ?? "Player"), null, null, call.Catalog);
			account.GooglePlayId = googleplayId;
			return Reply.Ok(new JsonObject { ["success"] = true, ["password"] = account.Password, ["user"] = UserRoutes.UserJson(account) });
		}

		// A sign-in the device vouches for (Facebook, Google Play): {authToken, user, inventory}
		static Reply LoggedIn(Call call, Account account)
		{
			if (account == null)
				return Reply.Error(404, "userNotFound", "No account is linked to this sign-in.");
			JsonObject reply = UserRoutes.UserReply(account);
			reply["authToken"] = call.State.NewSession(account);
			return Reply.Ok(reply);
		}

		// {oid, email} -> {email}: the guest's account gets that email, and logs in with it and its password from then on.
		static Reply AddEmail(Call call)
		{
			string email = (call.Str("email") ?? string.Empty).Trim().ToLowerInvariant();
			if (!RegRoutes.IsEmail(email))
				return Reply.Error(400, "invalidEmailAddress", "Invalid email address.");
			if (call.State.FindByEmail(email) != null)
				return Reply.Error(400, "emailTaken", "An account with this email already exists.");
			if (call.Str("oid") != call.Account.Oid)
				return Reply.Error(403, "notYourAccount", "An email can only be added to your own account.");
			call.Account.Email = email;
			JsonObject reply = UserRoutes.UserReply(call.Account);
			reply["email"] = email;
			return Reply.Ok(reply);
		}
	}
}
