/*
 * Base for chat messages parsed from JSON: oid, message text with escape sequences removed, and a
 * time taken from the millisecond ts field, or the current UTC time when that field is absent.
 * Messages compare by time, and CompareTo expects another ChatMessageBase.
 */
using System;

public abstract class ChatMessageBase : IComparable
{
	public DateTime Time;

	public string oid = string.Empty;
	public string Message = string.Empty;

  protected ChatMessageBase() {}

	protected ChatMessageBase( JSONObject json )
	{
		oid = json.Get( "oid", string.Empty );
		Message = json.Get( "data", string.Empty ).RemoveEscapeSequences( false );

    // when sending a message, the timestamp is empty
    if( json.HasField( "ts" ) )
    {
  	  Time = DateTimeExtensions.Epoch().AddMilliseconds( json.Get( "ts", 0L ) );
    }
    else
    {
      Time = DateTime.UtcNow;
    }
	}

	public int CompareTo( object other )
	{
		ChatMessageBase that = (ChatMessageBase) other;
		return Time.CompareTo( that.Time );
	}
}
