// Stand-in for the game's server, as a console program: `dotnet run --project stubs/GameServer -- <port>` (0 or none: a free port).
using System;
using System.Threading;

namespace GameServer
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			int port = 0;
			if (args.Length > 0 && !int.TryParse(args[0], out port))
			{
				Console.Error.WriteLine("usage: GameServer [port]");
				return 2;
			}

			ManualResetEventSlim stop = new ManualResetEventSlim();
			Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
			AppDomain.CurrentDomain.ProcessExit += (sender, e) => stop.Set();

			using (Server server = new Server())
			{
				server.Start(port);
				// The start popup config.list hands out, as the game's server is configured with one: DARBLES_START_POPUP holds its JSON.
				server.State.StartPopup = Server.ParseObject(Environment.GetEnvironmentVariable("DARBLES_START_POPUP") ?? "null");
				Console.WriteLine("GameServer --> http://127.0.0.1:" + server.Port + "/api/, assets " + server.AssetsHost + ", live 127.0.0.1:" + server.LivePort);
				Console.WriteLine("GameServer --> the game reaches it with build mode CUSTOM and PlayerPrefs customServerIP = 127.0.0.1:" + server.Port);
				stop.Wait();
			}
			return 0;
		}
	}
}
