/*
 * Holds one friend's leaderboard row as display-ready strings; each field starts empty, and the
 * score unit starts as seconds until the constructor overwrites it.
 */
using System.Runtime.CompilerServices;

public class FriendData
{
	public FriendData(string fbId, string scoreText, string rankText, string picUrl, FriendData.MeasureType measurement, string oid, string name)
	{
		this.FBId = fbId;
		this.Score = scoreText;
		this.Rank = rankText;
		this.PortraitURL = picUrl;
		this.ScoreMeasurement = measurement;
		this.Uid = oid;
		this.Name = name;
	}

	public string Score = string.Empty;

	public string Rank = string.Empty;

	public string PortraitURL = string.Empty;

	public string FBId = string.Empty;

	public string Uid = string.Empty;

	public string Name = string.Empty;

	public FriendData.MeasureType ScoreMeasurement = FriendData.MeasureType.SECS;

	/// <summary>
	/// Selects the suffix that FriendCell appends to the score text.
	/// </summary>
	public enum MeasureType
	{
		WINS,
		SHOTS,
		SECS
	}
}
