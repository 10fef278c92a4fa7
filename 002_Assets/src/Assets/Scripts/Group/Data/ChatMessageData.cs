/*
 * Chat message from a user, adding the sender ID, name and portrait URL from the sender object.
 * The portrait texture is cached once downloaded, and the constructor starts that download with no
 * callback.
 */
using UnityEngine;

public class ChatMessageData : ChatMessageBase
{
	public string UserId = string.Empty;
	public string Sender = string.Empty;

	private readonly string	m_PortraitURL;

  public Texture2D Portrait { private get; set; }

  public ChatMessageData() {}
	public ChatMessageData( JSONObject json ) : base( json )
	{
		JSONObject sender = json.Get( "sender", JSONObject.obj );
		UserId = sender.Get( "userId", string.Empty );
		Sender = sender.Get( "name", string.Empty );

		m_PortraitURL = sender.Get( "pict", string.Empty );

    // async cache portrait
    GetPortrait( null );
	}

  /// <summary>
  /// Calls back immediately with a cached portrait, after the download when only a URL exists, or
  /// with null when there is no URL.
  /// </summary>
  public void GetPortrait( Callback<Texture2D> texCB )
  {
    if( Portrait != null )
    {
      if( texCB != null )
      {
        texCB( Portrait );
      }
    }
    else if( !string.IsNullOrEmpty( m_PortraitURL ) )
    {
      AssetCacheManager.DownloadAndCacheImage( m_PortraitURL,
       ( Texture2D tex ) =>
      {
        Portrait = tex;

        if( texCB != null )
        {
          texCB( Portrait );
        }
      } );
    }
    else
    {
      if( texCB != null )
      {
        texCB( null );
      }
    }
  }
}
