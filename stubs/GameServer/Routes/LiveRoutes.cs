// Stand-in for the game's live server: the socket session SocketManager opens (cyvavel.connect with the token of user.liveTokenLocation, system.ping, cyvavel.disconnect).
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace GameServer
{
	public static class LiveRoutes
	{
		public static void Add(Server server)
		{
			server.AddLive("cyvavel.connect", Connect);
			server.AddLive("system.ping", Ping);
			server.AddLive("cyvavel.disconnect", Disconnect);
		}

		/// <summary>An "error" event: NetworkException reads "error" (a reply to a _pt), SocketManager.ErrorSorter reads code/data/action.</summary>
		public static JsonObject Error(string code, string message)
		{
			return new JsonObject
			{
				["event"] = "error",
				["code"] = code,
				["data"] = message,
				["action"] = "log",
				["error"] = new JsonObject { ["code"] = code, ["message"] = message }
			};
		}

		static JsonObject Connect(LiveConnection connection, JsonObject message)
		{
			LiveTicket ticket;
			string token = Call.Str(message, "authToken") ?? string.Empty;
			if (!connection.Server.State.LiveTickets.TryGetValue(token, out ticket))
				return Error("badAuthToken", "Unknown live auth token.");

			connection.Account = connection.Server.State.Accounts[ticket.Oid];
			connection.Ticket = ticket;
			MatchRoutes.Notify(connection.Server, ticket.Oid, "online");
			connection.Salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(2)).ToLowerInvariant() + (RandomNumberGenerator.GetInt32(2) + 1);
			return new JsonObject
			{
				["event"] = "cyvavel.connect",
				["lgc"] = connection.Salt,
				["data"] = new JsonObject { ["userId"] = ticket.Oid, ["locType"] = ticket.LocType, ["location"] = ticket.Location }
			};
		}

		static JsonObject Ping(LiveConnection connection, JsonObject message)
		{
			if (connection.Account != null)
				MatchRoutes.Pinged(connection);
			return new JsonObject { ["event"] = "system.ping", ["data"] = new JsonObject { ["time"] = GameState.Now } };
		}

		static JsonObject Disconnect(LiveConnection connection, JsonObject message)
		{
			connection.Close();
			return null;
		}
	}

	/// <summary>One client socket: lines in, JSON lines out. Account is set by cyvavel.connect.</summary>
	public sealed class LiveConnection
	{
		public readonly Server Server;
		public Account Account;
		public LiveTicket Ticket;
		public string Salt = string.Empty;

		readonly TcpClient m_Client;
		readonly object m_WriteLock = new object();
		int m_Handling;

		public LiveConnection(Server server, TcpClient client)
		{
			Server = server;
			m_Client = client;
		}

		internal void Run()
		{
			try
			{
				NetworkStream stream = m_Client.GetStream();
				MemoryStream line = new MemoryStream();
				byte[] buffer = new byte[4096];
				int count;
				while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
				{
					Interlocked.Increment(ref m_Handling);
					try
					{
						for (int i = 0; i < count; i++)
						{
							if (buffer[i] != (byte)'\n')
							{
								line.WriteByte(buffer[i]);
								continue;
							}
							string text = Encoding.UTF8.GetString(line.GetBuffer(), 0, (int)line.Length).Trim();
							line.SetLength(0);
							if (text.Length > 0)
								Server.AnswerLive(this, text);
						}
					}
					finally
					{
						Interlocked.Decrement(ref m_Handling);
					}
				}
			}
			catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
			{
			}
			Close();
		}

		/// <summary>True while lines that the client sent are unread or being answered: a test's frames wait for it.</summary>
		public bool Busy
		{
			get
			{
				try { return m_Handling > 0 || (m_Client.Connected && m_Client.Available > 0); }
				catch (Exception ex) when (ex is ObjectDisposedException || ex is SocketException) { return false; }
			}
		}

		public void Send(JsonObject message)
		{
			byte[] data = Encoding.UTF8.GetBytes(message.ToJsonString(Server.Printing) + "\n");
			try
			{
				lock (m_WriteLock)
					m_Client.GetStream().Write(data, 0, data.Length);
			}
			catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
			{
				Close();
			}
		}

		public void Close()
		{
			m_Client.Close();
			Server.Closed(this);
		}
	}
}
