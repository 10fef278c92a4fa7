/*
 * Shows one group member with a name, portrait, win-loss record and status icon, plus a play
 * button that is enabled unless the member is busy. Name and portrait load asynchronously; the
 * record and status apply at once, and UpdateStatus reapplies the status later. The object name is
 * rebuilt on each change as a sort key. Pressing play stores the rival in DataStore and loads the
 * Playfield scene, first swapping in the rival group when the current group ID contains an
 * asterisk.
 */
using System;
using UnityEngine;

public class GroupMemberEntry : CBaseComponent
{
  private const string WIN_LOSS_FORMAT = "{0}-{1}";

  public UITexture PortraitTexture;
  public UILabel NameLabel;

  public UILabel WinLossLabel;
  public UI2DSprite StatusIcon;

  public UIButton PlayButton;
  public UILabel PlayButtonLabel;

  private DateTime m_LastUpdated;

  public GroupData.GroupUser Member { get; private set; }

  public void Initialize( GroupData.GroupUser member )
  {
    Member = member;

    GroupManager.GetUser( member.UserId, ( ReducedUser user ) =>
    {
      if( user == null )
      {
        Debug.Log( "User \"" + member.UserId + "\" could not be found on server." );
        return;
      }

      user.GetPicture( ( Texture2D port ) =>
      {
        PortraitTexture.mainTexture = port;
      });

      NameLabel.text = user.Name;
    });

    // The record shows as wins-losses; for example, 7 wins and 2 losses give 7-2.
    WinLossLabel.text = string.Format( WIN_LOSS_FORMAT, member.Wins, member.Losses );

    m_LastUpdated = System.DateTime.UtcNow;
    _gameobject.name = SortingName();

    // The local user's own row has no status icon or play button.
    if( User.Me.Uid == member.UserId )
    {
      StatusIcon.gameObject.SetActive( false );
      PlayButton.gameObject.SetActive( false );
    }
    else
    {
      if( GetAvailableFromStatus( Member.Status ) )
      {
        PlayButton.isEnabled = true;
        PlayButtonLabel.color = Color.white;
      }
      else
      {
        PlayButton.isEnabled = false;
        PlayButtonLabel.color = new Color32( 150, 150, 150, 255 );
      }

      StatusIcon.color = StringExtensions.Parse( GetColorFromStatus( Member.Status ), Color.grey );
    }
  }

  public void OnPlayPressed()
  {
    Callback goToPlayfield = delegate()
    {
      DataStore.Add( "gamemode", GameManager.GameMode.MULTI_TURN );
      DataStore.Add( "rivalId", Member.UserId );
      DataStore.Add( "rivalName", NameLabel.text );

      Singleton<LevelTransitionManager>.Instance.LoadScene( "Playfield" );
    };

    // if the group is local, look up the rival group first
    if( DataStore.Get<string>( "groupId" ).Contains( "*" ) )
    {
      // A null rival group stops here, and the scene is not loaded.
      GroupNet.GetRivalGroup( Member.UserId, delegate( GroupData group )
      {
        if( group != null )
        {
          DataStore.Add( "groupId", group.GroupId );
          DataStore.Add( "groupName", group.Name );

          goToPlayfield();
        }
      } );
    }
    else
    {
      goToPlayfield();
    }
  }

  public void UpdateStatus( string status )
  {
    Member.Status = status;
    m_LastUpdated = System.DateTime.UtcNow;
    _gameobject.name = SortingName();

    if( GetAvailableFromStatus( Member.Status ) )
    {
      PlayButton.isEnabled = true;
      PlayButtonLabel.color = Color.white;
    }
    else
    {
      PlayButton.isEnabled = false;
      PlayButtonLabel.color = new Color32( 150, 150, 150, 255 );
    }

    StatusIcon.color = StringExtensions.Parse( GetColorFromStatus( Member.Status ), Color.grey );
  }

  /// <summary>
  /// Outside GroupLocal the key starts with 5000 - Wins + Losses; for example, 10 wins and 3 losses
  /// give 4993. In GroupLocal the key starts with the status, then a number that gets smaller the
  /// later the last update, then the name.
  /// </summary>
  private string SortingName()
  {
    string timeSort = Math.Round( int.MaxValue - ( m_LastUpdated - new System.DateTime( 2015, 12, 1 ) ).TotalSeconds ).ToString();

    if( Application.loadedLevelName == "GroupLocal" )
    {
      return Member.Status + " " + timeSort + " " + NameLabel.text;
    }

    return (5000 - Member.Wins + Member.Losses) + " " + Member.Status + " " + NameLabel.text;
  }

  /// <summary>
  /// Only playing and waiting disable play. Any other status, including unknown ones, enables it.
  /// </summary>
  private bool GetAvailableFromStatus( string status )
  {
    switch( status )
    {
      case "playing":
      case "waiting":
        return false;
      case "online":
      case "home":
      default:
        return true;
    }
  }

  private const string ONLINE_COLOR = "33F134FF";
  private const string OFFLINE_COLOR = "A0A0A0FF";

  /// <summary>
  /// The four known statuses use the online color and anything else the offline one. A failed parse
  /// falls back to grey.
  /// </summary>
  private string GetColorFromStatus( string status )
  {
    switch( status )
    {
      case "online":
      case "home":
      case "playing":
      case "waiting":
        return ONLINE_COLOR;
      default:
        return OFFLINE_COLOR;
    }
  }
}
