// Stand-in for UnityEngine.WWW: real HTTP GETs with System.Net.Http and file reads (file:// or a rooted path, done at once); a coroutine yielding it waits until isDone, as its MoveNext returns !isDone.
// A host that the code names is reached where the setting DARBLES_HOSTS ("name=host:port,...") points it, on this machine, over plain HTTP (BestHTTP's replacement asks Redirect too).
using System;
using System.Collections;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine
{
	public class WWW : IEnumerator
	{
		static readonly HttpClient s_Client = new HttpClient();

		volatile bool m_Done;
		byte[] m_Bytes = new byte[0];
		string m_Error;

		public WWW(string url)
		{
			if (url.StartsWith("file://", StringComparison.OrdinalIgnoreCase) || Path.IsPathRooted(url))
			{
				string path = url.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? new Uri(url).LocalPath : url;
				if (File.Exists(path))
					m_Bytes = File.ReadAllBytes(path);
				else
					m_Error = "Couldn't open file " + path;
				m_Done = true;
			}
			else
				PlayerLoop.Track(Task.Run(() => Fetch(Redirect(url))));
		}

		/// <summary>The url with its host replaced where DARBLES_HOSTS points it (BestHTTP's requests go the same way).</summary>
		public static string Redirect(string url)
		{
			var uri = new UriBuilder(url);
			foreach (string entry in (Environment.GetEnvironmentVariable("DARBLES_HOSTS") ?? "").Split(','))
			{
				string[] map = entry.Split('=');
				if (map.Length == 2 && map[0].Trim() == uri.Host)
				{
					string[] to = map[1].Trim().Split(':');
					uri.Scheme = "http";
					uri.Host = to[0];
					uri.Port = to.Length > 1 ? int.Parse(to[1]) : 80;
				}
			}
			return uri.Uri.ToString();
		}

		async Task Fetch(string url)
		{
			try
			{
				using (HttpResponseMessage response = await s_Client.GetAsync(url))
				{
					m_Bytes = await response.Content.ReadAsByteArrayAsync();
					if (!response.IsSuccessStatusCode)
						m_Error = (int)response.StatusCode + " " + response.ReasonPhrase;
				}
			}
			catch (Exception e)
			{
				m_Error = e.GetBaseException().Message;
			}
			m_Done = true;
		}

		public bool isDone { get { return m_Done; } }
		public string error { get { return m_Done ? m_Error : null; } }
		public byte[] bytes { get { return m_Done ? m_Bytes : new byte[0]; } }
		public string text { get { return m_Done ? new StreamReader(new MemoryStream(m_Bytes), System.Text.Encoding.UTF8).ReadToEnd() : ""; } }

		object IEnumerator.Current { get { return null; } }
		bool IEnumerator.MoveNext() { return !m_Done; }
		void IEnumerator.Reset() { }
	}
}
