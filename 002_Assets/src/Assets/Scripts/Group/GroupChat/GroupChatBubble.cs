/*
 * Displays one chat message, choosing its layout by message type. A user message gets the sender's
 * name and portrait; a match result gets scores, lives, the home tier reward and both players'
 * names and portraits; every type gets the text label. Results data is filled synchronously, while
 * names and portraits follow from asynchronous user lookups. Other code switches recent versus
 * older styling and name visibility through the public methods.
 */
using UnityEngine;

public class GroupChatBubble : CBaseComponent
{
  public UILabel MessageLabel;

  [Space(10f)]
  public UIWidget RecentBG;
  public UIWidget OlderBG;

  [Space(10f), Header("<< Local Chat >>")]
  public UIWidget LocalSpacer;

  [Space(10f), Header("<< Rival Chat >>")]
  public UITexture SenderPortrait;
  public UILabel SenderLabel;

  [Header("<< Results Chat >>"), Space(10f)]
  public UILabel ResultsFirstScore;
  public PipProgressBar ResultsFirstLives;
  public UITexture ResultsFirstPortrait;
  public UILabel ResultsFirstName;

  [Space(5f)]
  public UILabel ResultsPrizeAmount;
  public UIWidget ResultsPrizeCyvavel;
  public UIWidget ResultsPrizeCubez;

  [Space(5f)]
  public UILabel ResultsSecondScore;
  public PipProgressBar ResultsSecondLives;
  public UITexture ResultsSecondPortrait;
  public UILabel ResultsSecondName;

	public ChatMessageBase Message { get; private set; }

  /// <summary>
  /// These read as false when the widget is unassigned.
  /// </summary>
  public bool Recent
  {
    get { return RecentBG != null && RecentBG.enabled; }
  }
  public bool Older
  {
    get { return OlderBG != null && OlderBG.enabled; }
  }
  public bool NameEnabled
  {
    get { return SenderLabel != null && SenderLabel.enabled; }
  }

  public void Initialize( ChatMessageBase chat )
  {
		Message = chat;

		if( chat is ChatMessageData )
		{
			ChatMessageData dataChat = chat as ChatMessageData;

      // Sender details are shown only on bubbles that have both widgets.
      if( SenderLabel != null && SenderPortrait != null )
      {
    		dataChat.GetPortrait( (Texture2D port) =>
    		{
    			SenderPortrait.mainTexture = port;
        });

        SenderLabel.text = dataChat.Sender;
      }
		}
    else if( chat is ChatMessageResults )
    {
      ChatMessageResults dataResults = chat as ChatMessageResults;

      // asynchronous so
      // do everything besides the names and portraits here
      Debug.Log( "Winner: " + ( dataResults.FirstWinner ? "FIRST" : "SECOND" ) );
      Debug.Log( "Scores: " + dataResults.FirstPlayerScore + " vs " + dataResults.SecondPlayerScore );
      // The First widgets always show the winner. For example, if the second player won 20 to 10,
      // ResultsFirstScore shows 20.
      ResultsFirstScore.text = ( dataResults.FirstWinner ) ? dataResults.FirstPlayerScore.ToString() : dataResults.SecondPlayerScore.ToString();
      ResultsFirstLives.Value = ( dataResults.FirstWinner ) ? dataResults.FirstPlayerLives : dataResults.SecondPlayerLives;
      ResultsSecondScore.text = ( dataResults.FirstWinner ) ? dataResults.SecondPlayerScore.ToString() : dataResults.FirstPlayerScore.ToString();
      ResultsSecondLives.Value = ( dataResults.FirstWinner ) ? dataResults.SecondPlayerLives : dataResults.FirstPlayerLives;

      RewardType rewardType;
      uint rewardAmount;
      // The prize comes from the home tier, not from the message. One currency icon is shown for
      // cyvavel or premium, and neither for any other type.
      TierData.GetHomeTier().GetReward( out rewardType, out rewardAmount );

      ResultsPrizeAmount.text = rewardAmount.ToString();
      ResultsPrizeCyvavel.alpha = ( rewardType == RewardType.cyvavel ) ? 1.0f : 0.0f;
      ResultsPrizeCubez.alpha = ( rewardType == RewardType.premium ) ? 1.0f : 0.0f;

      GroupManager.GetUsers( new string[2] { dataResults.FirstPlayerOid, dataResults.SecondPlayerOid },
      ( System.Collections.Generic.List<ReducedUser> users ) =>
      {
        // Users are matched by ID rather than list position; if either one is missing, the bubble
        // destroys itself.
        ReducedUser firstUser = users.Find( match => match.UserID == dataResults.FirstPlayerOid );
        ReducedUser secondUser = users.Find( match => match.UserID == dataResults.SecondPlayerOid );

        bool fail = false;
        if( firstUser == null )
        {
          Debug.LogError( "Could not find user with oid: " + dataResults.FirstPlayerOid + " in Group!" );
          fail = true;
        }

        if( secondUser == null )
        {
          Debug.LogError( "Could not find user with oid: " + dataResults.SecondPlayerOid + " in Group!" );
          fail = true;
        }

        if( fail )
        {
          Destroy( _gameobject );
        }
        else
        {
          ResultsFirstName.text = ( dataResults.FirstWinner ) ? firstUser.Name : secondUser.Name;
          ResultsSecondName.text = ( dataResults.FirstWinner ) ? secondUser.Name : firstUser.Name;

          // get portrait for first user
          firstUser.GetPicture( (Texture2D tex) =>
          {
            if( tex == null )
            {
              Debug.LogError( "Portrait for firstUser is null!" );
            }

            if( dataResults.FirstWinner )
            {
              ResultsFirstPortrait.mainTexture = tex;
            }
            else
            {
              ResultsSecondPortrait.mainTexture = tex;
            }
          });

          // get portrait for second user
          secondUser.GetPicture( (Texture2D tex) =>
          {
            if( tex == null )
            {
              Debug.LogError( "Portrait for secondUser is null!" );
            }

            if( dataResults.FirstWinner )
            {
              ResultsSecondPortrait.mainTexture = tex;
            }
            else
            {
              ResultsFirstPortrait.mainTexture = tex;
            }
          });
        }
      });
    }

    // always
    MessageLabel.text = chat.Message;

    // in case this is the bubble for a message during preload
    if( string.IsNullOrEmpty( chat.Message ) )
    {
      StartCoroutine( WaitForMessage() );
    }

    _gameobject.name = chat.Time.TimeStamp().ToString();
  }

  /// <summary>
  /// Both backgrounds must be assigned; exactly one is shown, and the portrait's parent widget is
  /// hidden on older bubbles.
  /// </summary>
  public void EnableRecentBG( bool recent )
  {
    RecentBG.enabled = recent;
    OlderBG.enabled = !recent;

    if( SenderPortrait != null )
    {
      SenderPortrait.cachedTransform.parent.GetComponent<UIWidget>().alpha = ( recent ) ? 1.0f : 0.0f;
    }
  }

  /// <summary>
  /// Label and spacer switch together, and either may be absent.
  /// </summary>
  public void EnableNameLabel( bool enabled )
  {
    if( SenderLabel != null )
    {
      SenderLabel.enabled = enabled;
    }
    if( LocalSpacer != null )
    {
      LocalSpacer.enabled = enabled;
    }
  }

  /// <summary>
  /// Checks once per frame and ends on the first frame with non-empty text.
  /// </summary>
  private System.Collections.IEnumerator WaitForMessage()
  {
    while( string.IsNullOrEmpty( Message.Message ) )
    {
      yield return 0;
    }

    MessageLabel.text = Message.Message;
  }
}
