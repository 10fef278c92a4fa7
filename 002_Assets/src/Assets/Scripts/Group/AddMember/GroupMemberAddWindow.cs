/*
 * Lets the user rename the current group and add members to it. Opening the window fills a grid
 * with checkable entries from two sources: the server's rivals list and, when location is
 * available, nearby users. Both sources feed SetupUsers, which skips the local user, current
 * members and users already listed, so repeated opens or overlapping replies add no duplicates.
 * Adding sends the checked user IDs, appends the returned members to the shared GroupChat group
 * and removes their entries. Renaming writes the server's returned name back to the group and its
 * labels.
 */
using UnityEngine;
using System.Collections.Generic;

public class GroupMemberAddWindow : CBaseComponent
{
  public UIInput GroupNameInput;

  [Space(5)]
  public GroupMemberAddWindowEntry EntryPrefab;
  public UIGrid EntryGrid;
  public GameObject EnglishHeader;
  public GameObject TranslationHeader;

  private readonly List<GroupMemberAddWindowEntry> m_Entries = new List<GroupMemberAddWindowEntry>();

  /// <summary>
  /// Visibility is the UIPanel alpha. The setter runs the open or close hook before changing alpha,
  /// and does so on every assignment, even when the state is unchanged.
  /// </summary>
  public bool Active
  {
    get { return Mathf.Approximately( this.GetCachedComponent<UIPanel>().alpha, 1.0f ); }
    set
    {
      if( value )
      {
        OnOpened();
      }
      else
      {
        OnClosed();
      }

      this.GetCachedComponent<UIPanel>().alpha = value ? 1.0f : 0.0f;
    }
  }

  public void OnClosePressed()
  {
    Active = false;
  }

  public void OnNameSubmitted()
  {
    string input = GroupNameInput.value.Trim();
    if( !string.IsNullOrEmpty( input ) && input != GroupChat.Instance.Group.Name )
    {
      // The input stays disabled until the rename callback returns, and both branches re-enable
      // it. A null result restores the current group name.
      GroupNameInput.enabled = false;

      GroupNet.RenameGroup( GroupChat.Instance.Group.GroupId, input, ( GroupData renamed ) =>
      {
        if( renamed != null )
        {
          GroupChat.Instance.Group.Name = renamed.Name;

          GroupChat.Instance.GroupNameLabel.text = renamed.Name;
          GroupChat.Instance.GroupNameTranslationLabel.text = renamed.Name;
          GroupNameInput.value = renamed.Name;
        }
        else
        {
          GroupNameInput.value = GroupChat.Instance.Group.Name;
        }

        GroupNameInput.enabled = true;
      });
    }
  }

  public void OnNameCanceled()
  {
    GroupNameInput.value = GroupChat.Instance.Group.Name;
  }

  public void OnAddSelectedPressed()
  {
    List<string> selected = new List<string>( m_Entries.Count );

    foreach( GroupMemberAddWindowEntry entry in m_Entries )
    {
      if( entry.CheckBox.value )
      {
        selected.Add( entry.User.UserID );
      }
    }

    if( selected.Count == 0 )
    {
      return;
    }

    GroupNet.AddGroupMembers( GroupChat.Instance.Group.GroupId, selected, delegate( List<GroupData.GroupUser> newUsers )
    {
      // An empty result is treated as failure. Otherwise only the entries whose user came back as
      // a new member are removed, so selections the server did not confirm stay in the grid.
      if( newUsers.Count == 0 )
      {
        Debug.Log( "Failed to add new members." );
        PopupManager.SpawnError( "Failed to add new group members. Please try again.", errorCode: "newUsers == 0" );
      }
      else
      {
        Debug.Log( "Add complete -> " + newUsers.Count + " new users added" );

        GroupChat.Instance.Group.Members.AddRange( newUsers );
        GroupChat.Instance.SetupMembers( newUsers );

        newUsers.ForEach( delegate( GroupData.GroupUser newUser )
        {
          GroupMemberAddWindowEntry entryToRemove = m_Entries.Find( delegate( GroupMemberAddWindowEntry match )
          {
            return match.User.UserID == newUser.UserId;
          } );
          if( entryToRemove != null )
          {
            m_Entries.Remove( entryToRemove );
            Destroy( entryToRemove._gameobject );
          }
        } );

        EntryGrid.repositionNow = true;
      }
    } );
  }

  /// <summary>
  /// local marks entries from the nearby-users lookup and is passed on to each entry's Initialize.
  /// </summary>
  private void SetupUsers( List<ReducedUser> users, bool local = false )
  {
    foreach( ReducedUser user in users )
    {
      if( user.UserID == User.Me.Uid )
      {
        continue;
      }

      if( GroupChat.Instance.Group.HasMember( user.UserID ) )
      {
        continue;
      }

      // A matching entry means the user was already listed by an earlier open or by the other
      // source.
      if( m_Entries.Find( match => match.User.UserID == user.UserID ) )
      {
        continue;
      }

      // Each entry is a child copy of the prefab under the grid and is activated explicitly before
      // Initialize.
      GroupMemberAddWindowEntry entry = NGUITools.AddChild( EntryGrid.gameObject, EntryPrefab._gameobject ).GetComponent<GroupMemberAddWindowEntry>();
      entry._gameobject.SetActive( true );
      entry.Initialize( user, local );
      m_Entries.Add( entry );
    }

    EntryGrid.repositionNow = true;
  }

  private void OnOpened()
  {
    GroupNameInput.value = GroupChat.Instance.Group.Name;

    // setup for language header
    if( Localization.language != "English" )
    {
      EnglishHeader.SetActive( false );
      TranslationHeader.SetActive( true );
    }
    else
    {
      EnglishHeader.SetActive( true );
      TranslationHeader.SetActive( false );
    }

    GetRivalsList();
    GetLocalsList();
  }

  private void OnClosed()
  {

  }

  private void GetRivalsList()
  {
    // A null reply logs the exception. A missing users field defaults to an empty array, and an
    // empty list adds nothing.
    NetworkManager.WriteHTTP( "user.rivals", null, ( NetworkException ex, JSONObject json ) =>
    {
      if( json == null )
      {
        Debug.LogError( "Users list was not returned -> " + ex );
        return;
      }

      JSONObject users = json.Get( "users", JSONObject.arr );
      if( !users.IsArray )
      {
        Debug.LogError( "Users list was not a list -> " + users );
        return;
      }

      if( users.list.Count == 0 )
      {
        return;
      }

      List<ReducedUser> entries = new List<ReducedUser>( users.list.Count );
      foreach( JSONObject userJSON in users.list )
      {
        entries.Add( new ReducedUser( userJSON ) );
      }

      SetupUsers( entries );
    } );
  }

  private void GetLocalsList()
  {
    // With a location fix, the handler is subscribed before the request is queued so the socket
    // reply reaches it. While location is still pending, the location is requested and this check
    // reruns from the callback whatever the outcome. Any other state adds no local users.
    if( LocationService.ServiceState == LocationService.State.Success )
    {
      SocketManager.QueueLocalUsersEvent += HandleQueueLocalUsersEvent;
      DarturnNet.QueueLocalUsers( LocationService.Latitude, LocationService.Longitude );
    }
    else if( LocationService.ServiceState == LocationService.State.Waiting )
    {
      Singleton<LocationService>.Instance.TryGetLocation( ( bool success ) =>
      {
        GetLocalsList();
      } );
    }
  }

  private void HandleQueueLocalUsersEvent( string[] userIDs )
  {
    // The handler unsubscribes first so each request is handled once; the returned IDs are then
    // resolved to user data and added as local entries.
    SocketManager.QueueLocalUsersEvent -= HandleQueueLocalUsersEvent;

    GroupNet.GetUsersInfo( new List<string>( userIDs ), delegate( List<ReducedUser> userDatas )
    {
      SetupUsers( userDatas, true );
    } );
  }
}
