// Stand-in for Google Play Games (GooglePlayGames.PlayGamesPlatform): as on a desktop player, activating it leaves Social with nobody signed in.
namespace GooglePlayGames
{
	public class PlayGamesPlatform
	{
		public static void Activate()
		{
		}
	}
}
