/*
 * Extension helpers for lists and dictionaries: in-place quicksorts, a random shuffle, a linear
 * Contains, a string dump, null removal, a reverse dictionary lookup and the add-or-replace that
 * DataStore uses. The quicksorts partition around the middle element and recurse on each side.
 * Their bounds are clamped, so callers can leave them out.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Collections;

public static class CollectionExtensions
{
	public static void QSort<T>(this IList<T> original, int min = 0, int max = int.MaxValue) where T : IComparable
	{
		if (original.Count < 2)
			return;
		min = Math.Max(min, 0);
		max = Math.Min(max, original.Count - 1);

		if (min == max)
			return;
		
		var i = min;
		var j = max;
		// Trace with [3,1,2]: the pivot is 1, and swapping indexes 0 and 1 gives [1,3,2].
		// Recursing on (1,2) then swaps to [1,2,3].
		var pivot = original[(min + max) / 2];
		while (i <= j)
		{
			while (original[i].CompareTo(pivot) < 0)
				i++;
			while (original[j].CompareTo(pivot) > 0)
				j--;
			if (i <= j)
			{
				var swap = original[i];
				original[i] = original[j];
				original[j] = swap;
				i++;
				j--;
			}
		}
		if (min < j)
			original.QSort(min, j);
		if (i < max)
			original.QSort(i, max);
	}

	/// <summary>
	/// Same algorithm with a delegate comparer. Equal items may change order.
	/// </summary>
	public static void QSort<T>(this IList<T> original, Comparison<T> comparer, int min = 0, int max = int.MaxValue)
	{
		if (original.Count < 2)
			return;
		min = Math.Max(min, 0);
		max = Math.Min(max, original.Count - 1);
		
		if (min == max)
			return;

		var i = min;
		var j = max;
		var pivot = original[(min + max) / 2];
		while (i <= j)
		{
			while (comparer(original[i], pivot) < 0)
				i++;
			while (comparer(original[j], pivot) > 0)
				j--;
			
			if (i <= j)
			{
				var swap = original[i];
				original[i] = original[j];
				original[j] = swap;
				i++;
				j--;
			}
		}
		if (min < j)
			original.QSort(comparer, min, j);
		if (i < max)
			original.QSort(comparer, i, max);
	}

	/// <summary>
	/// Preferred over the generic overload for double lists. A one-element range needs no guard,
	/// because it swaps with itself and both recursion tests then fail.
	/// </summary>
	public static void QSort(this IList<double> original, int min = 0, int max = int.MaxValue)
	{
		if (original.Count < 2)
			return;
		min = Math.Max(min, 0);
		max = Math.Min(max, original.Count-1);
		
		var i = min + (max - min) / 2;
		var j = min;
		var k = max;
		var pivot = original[i];
		while (j <= k)
		{
			while(original[j].CompareTo(pivot) < 0)
				j++;
			while (original[k].CompareTo(pivot) > 0)
				k--;
			if (j <= k)
			{
				var swap = original[j];
				original[j] = original[k];
				original[k] = swap;
				j++;
				k--;
			}
		}
		if (min < k)
			original.QSort(min, k);
		if (j < max)
			original.QSort(j, max);
	}

	/// <summary>
	/// Shuffles in place. It walks j downward and swaps each slot with an index drawn from
	/// CRandomizer.nRandomInRange(0, j+1).
	/// </summary>
	public static void UnSort<T>(this IList<T> original)
	{
		if (original == null || original.Count < 2)
			return;

		for(int i, j = original.Count - 2; j >= 0; --j)
		{
			i = CRandomizer.nRandomInRange(0, j+1);
			var swap = original[i];
			original[i] = original[j];
			original[j] = swap;			
		}
	}

	public static List<T> ToList<T>(this IEnumerable<T> original)
	{
		return new List<T>(original);
	}

	public static bool Contains<T>(this IEnumerable<T> original, T test)
	{
		foreach (var i in original)
		{
			// Uses object.Equals, so a null test value matches a null item.
			if (Equals(i, test))
				return true;
		}
		return false;
	}

	/// <summary>
	/// Null items are skipped, but pretty mode still adds their newline. Examples: [1,null,2] gives
	/// "{ 1,2 }", an empty list gives "{ }", and a null source gives "{  }".
	/// </summary>
	public static string ToString<T>(this IEnumerable<T> original, bool pretty)
	{
		var output = "{ ";
		if (original != null)
		{
			foreach (var i in original)
			{
				if (pretty)
					output += '\n';
				if (!ReferenceEquals(i, null))
				{
					output += i.ToString();
					output += ",";
				}
			}
			output = output.Remove(output.Length - 1);
		}
		output += output.Length > 2 && pretty ? "\n}" : " }";
		return output;
	}

	public static void Clean<T>(this IList<T> original)
	{
		// A value type can never hold null, so there is nothing to remove.
		if (default(T) != null)
			return;
		for (var i = 0; i < original.Count; ++i)
		{
			// Stepping i back re-checks the item that shifted into this slot.
			if (ReferenceEquals(original[i], null))
				original.RemoveAt(i--);
		}
	}

	/// <summary>
	/// Returns the first match in enumeration order, or default(T) if none matches. Null values are
	/// never compared.
	/// </summary>
	public static T GetKeyFromValue<T, K>(this IDictionary<T, K> original, K value)
	{
		foreach (var i in original)
		{
			if (!ReferenceEquals(i.Value, null))
			{
				var iValue = i.Value;
				if (iValue.Equals(value))
					return i.Key;
			}
		}
		return default(T);
	}

	public static void AddOrInsert<T, K>(this IDictionary<T, K> original, T key, K value)
	{
		if (original.ContainsKey(key))
			original[key] = value;
		else
			original.Add(key, value);
	}
}
