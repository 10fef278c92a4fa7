/*
 * System message describing a match between two players, read from the first two entries of
 * data.results. It derives each player's lives and the winner, then fills Message asynchronously
 * once both users are fetched. Until then Message holds whatever the base constructor set.
 */
using System.Collections.Generic;

public class ChatMessageResults : ChatMessageSystem
{
  private const string VICTORY_KEY = "chatResultDefeated";

  public uint FirstPlayerScore;
  public uint FirstPlayerLives;
  public string FirstPlayerOid;

  public uint SecondPlayerScore;
  public uint SecondPlayerLives;
  public string SecondPlayerOid;

  public bool FirstWinner;

  public ChatMessageResults() {}
  public ChatMessageResults( JSONObject json ) : base( json )
  {
    JSONObject resultsArray = json.Get( "data", JSONObject.obj ).Get( "results", JSONObject.arr );

    if( resultsArray.IsArray )
    {
      JSONObject first = resultsArray.list[0];
      JSONObject second = resultsArray.list[1];

      FirstPlayerScore = first.Get( "score", 0u );
      SecondPlayerScore = second.Get( "score", 0u );

      // Lives are three minus knockouts; for example, one knockout leaves 2.
      FirstPlayerLives = 3u - first.Get( "knockouts", 0u );
      SecondPlayerLives = 3u - second.Get( "knockouts", 0u );

      FirstPlayerOid = first.Get( "playerId", "INVALID" );
      SecondPlayerOid = second.Get( "playerId", "INVALID" );

      // A surrender decides first, then running out of lives, then score. Equal scores make the
      // second player the winner.
      if( first.Get( "surrendered", false ) )
      {
        FirstWinner = false;
      }
      else if( second.Get( "surrendered", false ) )
      {
        FirstWinner = true;
      }
      else if( FirstPlayerLives == 0 )
      {
        FirstWinner = false;
      }
      else if( SecondPlayerLives == 0 )
      {
        FirstWinner = true;
      }
      else
      {
        FirstWinner = FirstPlayerScore > SecondPlayerScore;
      }

      GroupManager.GetUsers( new string[2] { first.Get( "playerId", string.Empty ), second.Get( "playerId", string.Empty ) },
        ( List<ReducedUser> users ) =>
      {
        // users[0] is taken as the first requested player, and the winner's name fills [FIRST] in
        // the localized text.
        string firstName = ( FirstWinner ) ? users[0].Name : users[1].Name;
        string secondName = ( !FirstWinner ) ? users[0].Name : users[1].Name;

        Message  = Localization.Get( VICTORY_KEY ).Replace( "[FIRST]", firstName ).Replace( "[SECOND]", secondName );
      });
    }
  }
}
