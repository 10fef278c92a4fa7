/// <summary>
/// System chat message with no fields beyond the base message.
/// </summary>
public class ChatMessageSystem : ChatMessageBase
{
  public ChatMessageSystem() {}
  public ChatMessageSystem( JSONObject json ) : base( json ) {}
}
