// Replacement for BestHTTP's HTTPRequest and HTTPManager: sends real requests with System.Net.Http (to where DARBLES_HOSTS points a host the code names) and calls back on the player loop's thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace BestHTTP
{
	public enum HTTPMethods { Get, Post, Put }

	public enum HTTPRequestStates { Initial, Processing, Finished, Error, ConnectionTimedOut, TimedOut }

	public delegate void OnRequestFinishedDelegate(HTTPRequest originalRequest, HTTPResponse response);

	public delegate void OnDownloadProgressDelegate(HTTPRequest originalRequest, int downloaded, int downloadLength);

	public static class HTTPManager
	{
		public static HTTPProxy Proxy { get; set; }
	}

	public class HTTPProxy
	{
		public Uri Address { get; private set; }
		public bool IsTransparent { get; set; }

		public HTTPProxy(Uri address)
		{
			Address = address;
		}
	}

	public class HTTPRequest
	{
		readonly List<KeyValuePair<string, string>> m_Headers = new List<KeyValuePair<string, string>>();
		readonly List<KeyValuePair<string, byte[]>> m_BinaryData = new List<KeyValuePair<string, byte[]>>();
		readonly OnRequestFinishedDelegate m_Callback;
		int m_Downloaded, m_DownloadLength, m_ProgressQueued;

		public Uri Uri { get; private set; }
		public HTTPMethods MethodType { get; set; }
		public byte[] RawData { get; set; }
		public bool DisableCache { get; set; }
		public TimeSpan ConnectTimeout { get; set; }
		public TimeSpan Timeout { get; set; }
		public OnDownloadProgressDelegate OnProgress;
		public HTTPRequestStates State { get; private set; }
		public Exception Exception { get; private set; }

		public HTTPRequest(Uri uri) : this(uri, null)
		{
		}

		public HTTPRequest(Uri uri, OnRequestFinishedDelegate callback)
		{
			Uri = uri;
			m_Callback = callback;
			MethodType = HTTPMethods.Get;
			ConnectTimeout = TimeSpan.FromSeconds(20);
			Timeout = TimeSpan.FromSeconds(60);
		}

		public void AddHeader(string name, string value)
		{
			m_Headers.Add(new KeyValuePair<string, string>(name, value));
		}

		public void AddBinaryData(string fieldName, byte[] content)
		{
			m_BinaryData.Add(new KeyValuePair<string, byte[]>(fieldName, content));
		}

		public HTTPRequest Send()
		{
			State = HTTPRequestStates.Processing;
			HttpRequestMessage message = BuildMessage();
			HTTPProxy proxy = HTTPManager.Proxy;
			var handler = new SocketsHttpHandler { ConnectTimeout = ConnectTimeout, UseCookies = false, AutomaticDecompression = DecompressionMethods.All, UseProxy = proxy != null };
			if (proxy != null)
				handler.Proxy = new WebProxy(proxy.Address);
			PlayerLoop.Track(Task.Run(() => Process(handler, message)));
			return this;
		}

		HttpRequestMessage BuildMessage()
		{
			var message = new HttpRequestMessage(new HttpMethod(MethodType.ToString().ToUpperInvariant()), new Uri(WWW.Redirect(Uri.AbsoluteUri)));
			bool form = false;
			if (RawData != null)
				message.Content = new ByteArrayContent(RawData);
			else if (m_BinaryData.Count > 0)
			{
				var multipart = new MultipartFormDataContent();
				foreach (KeyValuePair<string, byte[]> data in m_BinaryData)
				{
					var part = new ByteArrayContent(data.Value);
					part.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
					multipart.Add(part, data.Key, data.Key);
				}
				message.Content = multipart;
				form = true;
			}
			foreach (KeyValuePair<string, string> header in m_Headers)
			{
				if (message.Headers.TryAddWithoutValidation(header.Key, header.Value) || message.Content == null)
					continue;
				if (form && string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
					continue;
				message.Content.Headers.Remove(header.Key);
				message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
			}
			return message;
		}

		async Task Process(SocketsHttpHandler handler, HttpRequestMessage message)
		{
			HTTPResponse response = null;
			HTTPRequestStates state = HTTPRequestStates.Finished;
			Exception exception = null;
			using (var client = new HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan })
			using (var timeout = new CancellationTokenSource(Timeout))
			using (message)
			{
				try
				{
					using (HttpResponseMessage reply = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, timeout.Token))
					{
						long? length = reply.Content.Headers.ContentLength;
						var body = new MemoryStream();
						using (Stream stream = await reply.Content.ReadAsStreamAsync(timeout.Token))
						{
							var chunk = new byte[16384];
							int read;
							while ((read = await stream.ReadAsync(chunk, 0, chunk.Length, timeout.Token)) > 0)
							{
								body.Write(chunk, 0, read);
								ReportProgress((int)body.Length, length.HasValue ? (int)length.Value : (int)body.Length);
							}
						}
						response = new HTTPResponse((int)reply.StatusCode, reply.ReasonPhrase ?? string.Empty, body.ToArray());
					}
				}
				catch (OperationCanceledException e)
				{
					state = timeout.IsCancellationRequested ? HTTPRequestStates.TimedOut : HTTPRequestStates.ConnectionTimedOut;
					exception = e;
				}
				catch (Exception e)
				{
					state = HTTPRequestStates.Error;
					exception = e;
				}
			}
			PlayerLoop.RunOnMainThread(() =>
			{
				State = state;
				Exception = exception;
				if (m_Callback != null)
					m_Callback(this, response);
			});
		}

		void ReportProgress(int downloaded, int downloadLength)
		{
			if (OnProgress == null)
				return;
			Volatile.Write(ref m_Downloaded, downloaded);
			Volatile.Write(ref m_DownloadLength, downloadLength);
			if (Interlocked.Exchange(ref m_ProgressQueued, 1) == 0)
				PlayerLoop.RunOnMainThread(() =>
				{
					Volatile.Write(ref m_ProgressQueued, 0);
					if (OnProgress != null)
						OnProgress(this, Volatile.Read(ref m_Downloaded), Volatile.Read(ref m_DownloadLength));
				});
		}
	}
}
