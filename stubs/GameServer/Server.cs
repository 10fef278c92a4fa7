// Stand-in for the game's server: HTTP /api/<cmd> and the asset host /assets/<version>/ on one port, the live socket (line-delimited JSON) on another, both on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace GameServer
{
	public delegate Reply Route(Call call);
	public delegate JsonObject LiveRoute(LiveConnection connection, JsonObject message);

	/// <summary>The server stand-in. Start(0) picks free ports; State holds what it keeps (accounts, sessions...), for tests to read.</summary>
	public sealed class Server : IDisposable
	{
		public int Port { get; private set; }
		public int LivePort { get; private set; }
		public readonly GameState State = new GameState();
		/// <summary>The data the asset host serves; a new Catalog is a new data.zip, with a version of its own.</summary>
		public Catalog Catalog = new Catalog(Catalog.FindRepoRoot());

		readonly Dictionary<string, Route> m_Routes = new Dictionary<string, Route>();
		readonly HashSet<string> m_OpenRoutes = new HashSet<string>();
		readonly Dictionary<string, LiveRoute> m_LiveRoutes = new Dictionary<string, LiveRoute>();
		readonly List<LiveConnection> m_Connections = new List<LiveConnection>();
		HttpListener m_Http;
		TcpListener m_Live;

		public Server()
		{
			ConfigRoutes.Add(this);
			RegRoutes.Add(this);
			UserRoutes.Add(this);
			LiveRoutes.Add(this);
			InventoryRoutes.Add(this);
			ToolsRoutes.Add(this);
			BattleRoutes.Add(this);
			StoreRoutes.Add(this);
			GroupRoutes.Add(this);
			AccountRoutes.Add(this);
		}

		/// <summary>What config.list gives as assetsHost: the client takes the last segment as the data version.</summary>
		public string AssetsHost { get { return "http://127.0.0.1:" + Port + "/assets/" + Catalog.Version; } }

		public void Add(string cmd, Route route, bool needsSession = true)
		{
			m_Routes[cmd] = route;
			if (!needsSession)
				m_OpenRoutes.Add(cmd);
		}

		public void AddLive(string cmd, LiveRoute route)
		{
			m_LiveRoutes[cmd] = route;
		}

		public void Start(int port = 0)
		{
			for (int attempt = 0; m_Http == null; attempt++)
			{
				int tryPort = port != 0 ? port : FreePort();
				HttpListener http = new HttpListener();
				http.Prefixes.Add("http://127.0.0.1:" + tryPort + "/");
				try
				{
					http.Start();
					m_Http = http;
					Port = tryPort;
				}
				catch (HttpListenerException)
				{
					http.Close();
					if (port != 0 || attempt > 10)
						throw;
				}
			}
			m_Live = new TcpListener(IPAddress.Loopback, 0);
			m_Live.Start();
			LivePort = ((IPEndPoint)m_Live.LocalEndpoint).Port;

			new Thread(AcceptHttp) { IsBackground = true, Name = "GameServer.Http" }.Start();
			new Thread(AcceptLive) { IsBackground = true, Name = "GameServer.Live" }.Start();
		}

		public void Stop()
		{
			if (m_Http != null)
				m_Http.Close();
			if (m_Live != null)
				m_Live.Stop();
			lock (m_Connections)
			{
				foreach (LiveConnection connection in m_Connections.ToArray())
					connection.Close();
			}
			m_Http = null;
			m_Live = null;
		}

		public void Dispose()
		{
			Stop();
		}

		public List<LiveConnection> Connections
		{
			get { lock (m_Connections) return new List<LiveConnection>(m_Connections); }
		}

		/// <summary>True while a live connection has lines unread or being answered.</summary>
		public bool LiveBusy
		{
			get { return Connections.Exists(c => c.Busy); }
		}

		/// <summary>How answers are printed: characters as they are, as the game's own server printed them.</summary>
		public static readonly JsonSerializerOptions Printing = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

		public static void Log(string text)
		{
			Console.WriteLine("GameServer " + text);
		}

		static int FreePort()
		{
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		// ---- HTTP ----

		void AcceptHttp()
		{
			HttpListener http = m_Http;
			while (http != null && http.IsListening)
			{
				HttpListenerContext context;
				try { context = http.GetContext(); }
				catch (Exception) { return; }
				ThreadPool.QueueUserWorkItem(_ => ServeHttp(context));
			}
		}

		void ServeHttp(HttpListenerContext context)
		{
			try
			{
				string path = context.Request.Url.AbsolutePath;
				if (path.StartsWith("/api/"))
					ServeApi(context, Uri.UnescapeDataString(path.Substring(5)));
				else if (path.StartsWith("/assets/"))
					ServeAsset(context, Uri.UnescapeDataString(path.Substring(8)));
				else
					Write(context, Reply.Error(404, "notFound", "No such path: " + path));
			}
			catch (Exception ex)
			{
				Log("ServeHttp() --> " + ex);
				try { Write(context, Reply.Error(500, "serverError", ex.Message)); } catch (Exception) { }
			}
		}

		void ServeApi(HttpListenerContext context, string cmd)
		{
			HttpListenerRequest request = context.Request;
			string body;
			using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
				body = reader.ReadToEnd();

			Reply reply;
			lock (State)
			{
				reply = ToolsRoutes.Signed(State, request.Headers, body) ? Answer(cmd, body, request.QueryString, request.Headers["X-Auth-Token"], request.Headers["lgs"])
					: Reply.Error(400, "badSignature", "The request's x-sig does not match its body.");
				ToolsRoutes.Attach(State.FromSession(request.Headers["X-Auth-Token"]), reply);
			}
			Log("Api() --> " + request.HttpMethod + " " + cmd + " " + body + " -> " + reply.Status + " " + reply.Body.ToJsonString(Printing));
			Write(context, reply);
		}

		Reply Answer(string cmd, string body, NameValueCollection query, string session, string lgs)
		{
			JsonObject json = ParseObject(string.IsNullOrWhiteSpace(body) ? "{}" : body);
			Route route;
			Reply reply;
			if (json == null)
				reply = Reply.Error(400, "badRequest", "The request body is not a JSON object.");
			else if (!m_Routes.TryGetValue(cmd, out route))
			{
				Log("Answer() --> unknown command \"" + cmd + "\"");
				reply = Reply.Error(404, "unknownCommand", "Unknown command: " + cmd);
			}
			else
			{
				Account account = State.FromSession(session);
				if (account == null && !m_OpenRoutes.Contains(cmd))
					reply = Reply.Error(401, "401", "Invalid Auth Token");
				else if (account != null && !string.IsNullOrEmpty(lgs) && body.Length > 0 && lgs != Season(body, State.Lgc))
					reply = Reply.Error(400, "badSignature", "The request's lgs does not match its body.");
				else
					reply = route(new Call { Server = this, Cmd = cmd, Body = json, Query = query, Session = session, Account = account });
			}
			// The client keeps the lgc of every reg.* answer to sign its later requests.
			if (cmd.StartsWith("reg."))
				reply.Body["lgc"] = State.Lgc;
			return reply;
		}

		void ServeAsset(HttpListenerContext context, string path)
		{
			int slash = path.IndexOf('/');
			byte[] data = slash > 0 && path.Substring(0, slash) == Catalog.Version.ToString() ? Catalog.Asset(path.Substring(slash + 1)) : null;
			if (data == null)
			{
				Log("Asset() --> not found: " + path);
				Write(context, Reply.Error(404, "notFound", "No such asset: " + path));
				return;
			}
			context.Response.StatusCode = 200;
			context.Response.ContentType = path.EndsWith(".zip") ? "application/zip" : path.EndsWith(".json") ? "application/json" : "application/octet-stream";
			context.Response.ContentLength64 = data.Length;
			context.Response.OutputStream.Write(data, 0, data.Length);
			context.Response.Close();
		}

		static void Write(HttpListenerContext context, Reply reply)
		{
			byte[] data = Encoding.UTF8.GetBytes(reply.Body.ToJsonString(Printing));
			context.Response.StatusCode = reply.Status;
			context.Response.ContentType = "application/json; charset=utf-8";
			context.Response.ContentLength64 = data.Length;
			context.Response.OutputStream.Write(data, 0, data.Length);
			context.Response.Close();
		}

		public static JsonObject ParseObject(string text)
		{
			try { return JsonNode.Parse(text) as JsonObject; }
			catch (JsonException) { return null; }
		}

		/// <summary>The client's NetworkManager.Season: md5 of the data, salted by the lgc (hex then '1': that many leading characters appended; '2': appended reversed).</summary>
		public static string Season(string data, string salt)
		{
			if (string.IsNullOrEmpty(salt))
				return string.Empty;
			char kind = salt[salt.Length - 1];
			if ((kind == '1' || kind == '2') && data.Length > 0)
			{
				string head = data.Substring(0, Convert.ToInt32(salt.Substring(0, salt.Length - 1), 16) % data.Length);
				if (kind == '2')
				{
					char[] chars = head.ToCharArray();
					Array.Reverse(chars);
					head = new string(chars);
				}
				data += head;
			}
			return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(data))).ToLowerInvariant();
		}

		// ---- live socket ----

		void AcceptLive()
		{
			TcpListener live = m_Live;
			while (live != null)
			{
				TcpClient client;
				try { client = live.AcceptTcpClient(); }
				catch (Exception) { return; }
				LiveConnection connection = new LiveConnection(this, client);
				lock (m_Connections)
					m_Connections.Add(connection);
				new Thread(connection.Run) { IsBackground = true, Name = "GameServer.LiveConnection" }.Start();
			}
		}

		/// <summary>Raised once for each live connection that closes, outside lock(State).</summary>
		public event Action<LiveConnection> LiveClosed;

		internal void Closed(LiveConnection connection)
		{
			bool removed;
			lock (m_Connections)
				removed = m_Connections.Remove(connection);
			if (removed && LiveClosed != null)
				LiveClosed(connection);
		}

		internal void AnswerLive(LiveConnection connection, string line)
		{
			JsonObject message = ParseObject(line);
			string cmd = message == null ? null : Call.Str(message, "cmd");
			JsonObject reply;
			lock (State)
			{
				LiveRoute route;
				if (cmd == null)
					reply = LiveRoutes.Error("badRequest", "Not a JSON object with a cmd: " + line);
				else if (!SaltMatches(connection, line))
					reply = LiveRoutes.Error("badSignature", "The message's lgs does not match it.");
				else if (!m_LiveRoutes.TryGetValue(cmd, out route))
				{
					Log("AnswerLive() --> unknown command \"" + cmd + "\"");
					reply = LiveRoutes.Error("unknownCommand", "Unknown command: " + cmd);
				}
				else if (connection.Account == null && cmd != "cyvavel.connect" && cmd != "system.ping")
					reply = LiveRoutes.Error("notConnected", "Send cyvavel.connect first.");
				else
					reply = route(connection, message);
			}
			if (cmd != "system.ping")
				Log("Live() --> " + line + " -> " + (reply == null ? "(none)" : reply.ToJsonString(Printing)));
			if (reply == null)
				return;
			if (message != null && message["_pt"] != null)
				reply["_pt"] = message["_pt"].DeepClone();
			connection.Send(reply);
		}

		// The client adds "lgs" last, over the message as printed without it.
		static bool SaltMatches(LiveConnection connection, string line)
		{
			int at = line.LastIndexOf(",\"lgs\":\"");
			if (string.IsNullOrEmpty(connection.Salt) || at < 0 || line.Substring(at).StartsWith(",\"lgs\":\"\""))
				return true;
			string lgs = line.Substring(at + 8, line.Length - at - 8).TrimEnd('}').TrimEnd('"');
			return lgs == Season(line.Substring(0, at) + "}", connection.Salt);
		}
	}

	/// <summary>An HTTP request to /api/&lt;cmd&gt;: its JSON body (an empty object for GET), query, and the account of its X-Auth-Token.</summary>
	public sealed class Call
	{
		public Server Server;
		public string Cmd;
		public JsonObject Body;
		public NameValueCollection Query;
		public string Session;
		public Account Account;

		public GameState State { get { return Server.State; } }
		public Catalog Catalog { get { return Server.Catalog; } }

		public string Str(string name)
		{
			return Str(Body, name);
		}

		public static string Str(JsonObject json, string name)
		{
			JsonValue value = json[name] as JsonValue;
			string text;
			return value != null && value.TryGetValue(out text) ? text : null;
		}
	}

	/// <summary>An HTTP answer: status and JSON body. Errors are {"error": {"code", "message"}}, as NetworkException reads them.</summary>
	public sealed class Reply
	{
		public int Status = 200;
		public JsonObject Body;

		public static Reply Ok(JsonObject body)
		{
			return new Reply { Body = body };
		}

		public static Reply Error(int status, string code, string message)
		{
			return new Reply { Status = status, Body = new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } } };
		}
	}
}
