/*
 * Unix-epoch helpers giving elapsed time and millisecond timestamps, either for a given time or
 * for now.
 */
using System;

public static class DateTimeExtensions
{
	public static DateTime Epoch()
	{
		return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
	}
	public static TimeSpan SinceEpoch()
	{
		return SinceEpoch(DateTime.UtcNow);
	}
	public static TimeSpan SinceEpoch(this DateTime time)
	{
		return (time - Epoch());
	}
	/// <summary>
	/// Subtraction ignores DateTimeKind, so pass a UTC time to get a true epoch offset. Fractional
	/// milliseconds are truncated.
	/// </summary>
	public static long TimeStamp(this DateTime time)
	{
		return (long)(time - Epoch()).TotalMilliseconds;
	}
	public static long TimeStamp()
	{
		return TimeStamp(DateTime.UtcNow);
	}
	public static ulong uTimeStamp()
	{
		return (ulong)(TimeStamp());
	}
}
