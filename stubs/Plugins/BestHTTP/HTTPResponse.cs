// Replacement for BestHTTP's HTTPResponse: the status, reason and body of a real HTTP reply.
using System.Text;
using UnityEngine;

namespace BestHTTP
{
	public class HTTPResponse
	{
		string m_Text;
		Texture2D m_Texture;

		public int StatusCode { get; private set; }
		public string Message { get; private set; }
		public byte[] Data { get; private set; }
		public bool IsSuccess { get { return (StatusCode >= 200 && StatusCode < 300) || StatusCode == 304; } }

		public string DataAsText
		{
			get
			{
				if (Data == null)
					return string.Empty;
				return m_Text ?? (m_Text = Encoding.UTF8.GetString(Data));
			}
		}

		public Texture2D DataAsTexture2D
		{
			get
			{
				if (Data == null)
					return null;
				if (m_Texture == null)
				{
					m_Texture = new Texture2D(0, 0);
					m_Texture.LoadImage(Data);
				}
				return m_Texture;
			}
		}

		internal HTTPResponse(int statusCode, string message, byte[] data)
		{
			StatusCode = statusCode;
			Message = message;
			Data = data;
		}
	}
}
