/*
 * Rounds to the nearest multiple of a step by dividing, rounding, then multiplying back.
 * Math.Round sends halves to even, so 25.Round(10) computes 2.5, rounds to 2, and returns 20.
 */
using System;

public static class NumberExtensions
{
	public static float Round(this float original, float roundTo)
	{
		return (float)Math.Round(original/roundTo) * roundTo;
	}
							 
	public static double Round(this double original, double roundTo)
	{
		return Math.Round(original/roundTo) * roundTo;
	}

	public static int Round(this int original, int roundTo)
	{
		return (int)Math.Round((double)original/(double)roundTo) * roundTo;
	}

	public static uint Round(this uint original, uint roundTo)
	{
		return (uint)Math.Round((double)original/(double)roundTo) * roundTo;
	}
}
