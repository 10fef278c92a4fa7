/*
 * Shows one candidate user in the add-member list with a name, an asynchronously downloaded
 * portrait and an unchecked box, and names its object by source and by long.MaxValue minus the
 * last-seen value.
 */
using UnityEngine;

public class GroupMemberAddWindowEntry : CBaseComponent
{
  public UITexture PortraitTexture;
  public UILabel NameLabel;
  public UIToggle CheckBox;

	public ReducedUser User { get; private set; }

  public void Initialize( ReducedUser user, bool local = false )
  {
    User = user;

    NameLabel.text = user.Name;

    AssetCacheManager.DownloadAndCacheImage( user.PictUrl,
      ( Texture2D tex ) =>
      {
        PortraitTexture.mainTexture = tex;
      });

    CheckBox.value = false;

    _gameobject.name = ( local ? "LOCAL" : "RIVAL" ) + " " + ( long.MaxValue - user.LastSeen ).ToString( "F0" );
  }
}
