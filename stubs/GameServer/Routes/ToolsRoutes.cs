// Stand-in for the game's server: the app-wide rules of its HTTP answers (the x-sf/x-sig signature, popups and configReload that
// ride on an account's answers), the developers' tools (user.uploadLog, cyvavel.setLevel, perfTest.device/complete) and the live
// socket's network.test and system.echo.
using System;
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GameServer
{
	public static class ToolsRoutes
	{
		public static void Add(Server server)
		{
			server.Add("user.uploadLog", UploadLog);
			server.Add("cyvavel.setLevel", SetLevel);
			server.Add("perfTest.device", call => Report(call, call.State.PerfDevices), false);
			server.Add("perfTest.complete", call => Report(call, call.State.PerfResults), false);
			server.AddLive("network.test", NetworkTest);
			server.AddLive("system.echo", (connection, message) => new JsonObject { ["event"] = "system.echo", ["data"] = (message["state"] ?? new JsonObject()).DeepClone() });

			// The advertisements the server starts with: two on the Lobby ("base"), one on the store.
			server.State.Ads.Add(Ad("ad-news", "https://news.example/darbles", "base"));
			server.State.Ads.Add(Ad("ad-cubes", "scene:Buy:Cubes", "base"));
			server.State.Ads.Add(Ad("ad-shooters", "scene:Buy:Shooters", "store"));
		}

		public static JsonObject Ad(string id, string target, string location)
		{
			return new JsonObject
			{
				["id"] = id, ["imageUrl"] = "ads/" + id + ".png", ["targetUrl"] = target, ["rotation"] = 0,
				["displayTime"] = 4000, ["displayFrequency"] = 1, ["displayLocation"] = location, ["enabled"] = true
			};
		}

		/// <summary>A JSON body is signed as NetworkManager signs it once config.list gave the key "s": x-sf is the key and x-sig
		/// the SHA-256 of the key's letters (a: the request's Accept-Language, b: its X-Version) followed by the body.</summary>
		public static bool Signed(GameState state, NameValueCollection headers, string body)
		{
			if (string.IsNullOrEmpty(state.Sf) || body.Length == 0 || !(headers["Content-Type"] ?? string.Empty).StartsWith("application/json"))
				return true;
			string key = Regex.Replace(state.Sf, "[d-f0-9]", string.Empty).Replace("a", headers["Accept-Language"]).Replace("b", headers["X-Version"]);
			return headers["x-sf"] == state.Sf && headers["x-sig"] == Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key + body))).ToLowerInvariant();
		}

		/// <summary>What rides on an account's successful answer: a configReload, else its next popup.</summary>
		public static void Attach(Account account, Reply reply)
		{
			if (account == null || reply.Status != 200)
				return;
			if (account.ConfigReload)
			{
				account.ConfigReload = false;
				reply.Body["configReload"] = true;
			}
			else if (account.Popups.Count > 0)
				reply.Body["popup"] = account.Popups.Dequeue();
		}

		// {log}
		static Reply UploadLog(Call call)
		{
			string log = call.Str("log");
			if (log == null)
				return Reply.Error(400, "noLog", "No log was sent.");
			call.State.UploadedLogs.Add(new System.Collections.Generic.KeyValuePair<string, string>(call.Account.Oid, log));
			return Reply.Ok(new JsonObject { ["success"] = true });
		}

		// {level}: the account gets the exp that starts that level.
		static Reply SetLevel(Call call)
		{
			double level;
			if (!(call.Body["level"] is JsonValue value && value.TryGetValue(out level)) || level < 1)
				return Reply.Error(400, "badLevel", "No level was given.");
			uint exp = 0;
			for (uint l = 1; l < (uint)level; l++)
				exp += Account.ExpToPass(l);
			call.Account.Exp = exp;
			return Reply.Ok(UserRoutes.UserReply(call.Account));
		}

		static Reply Report(Call call, System.Collections.Generic.List<JsonObject> into)
		{
			into.Add((JsonObject)call.Body.DeepClone());
			return Reply.Ok(new JsonObject { ["success"] = true });
		}

		// {test: start|run|stop, device, state}: each run is answered with its state and the test's figures so far
		// (duration in ms, commands and bytes a second, bytes in all); stop ends the test.
		static JsonObject NetworkTest(LiveConnection connection, JsonObject message)
		{
			GameState state = connection.Server.State;
			NetworkTest test = state.NetworkTests.FindLast(t => t.Device != null && !t.Stopped && t.Connection == connection);
			long now = GameState.Now;
			switch (Call.Str(message, "test"))
			{
				case "start":
					state.NetworkTests.Add(new NetworkTest { Device = Call.Str(message, "device") ?? string.Empty, StartedAt = now, Connection = connection });
					return new JsonObject { ["event"] = "network.test", ["data"] = "start" };
				case "run":
					if (test == null)
						return LiveRoutes.Error("noNetworkTest", "Send network.test start first.");
					test.Packets++;
					test.Bytes += Encoding.UTF8.GetByteCount(message.ToJsonString(Server.Printing));
					double seconds = Math.Max(now - test.StartedAt, 1) / 1000.0;
					return new JsonObject
					{
						["event"] = "network.test", ["data"] = Call.Str(message, "state") ?? string.Empty, ["duration"] = now - test.StartedAt,
						["cps"] = test.Packets / seconds, ["bps"] = test.Bytes / seconds, ["size"] = test.Bytes
					};
				case "stop":
					if (test != null)
						test.Stopped = true;
					return null;
			}
			return LiveRoutes.Error("badRequest", "network.test wants test start, run or stop.");
		}
	}
}
