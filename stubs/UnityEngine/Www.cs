// Stand-in for UnityEngine.WWW: real HTTP GETs with System.Net.Http and file reads (file:// or a rooted path, done at once); a coroutine yielding it waits until isDone, as its MoveNext returns !isDone.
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
				Task.Run(() => Fetch(url));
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
