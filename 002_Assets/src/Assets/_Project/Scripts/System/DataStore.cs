using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// A process-wide static store; entries persist across scenes until removed or cleared.
/// </summary>
public class DataStore
{
	// this is your actual data storage, which is a dictionary of keys to values
	// the values are gettable/settable only through the static methods of DataStore
	private static readonly Dictionary<object, object> m_DataStore = new Dictionary<object, object>();

	/// <summary>
	/// Overwrites any existing value under the same key.
	/// </summary>
	public static void Add(object key, object value)
	{
		m_DataStore.AddOrInsert(key, value);
	}

	public static void Remove(object key)
	{
		if (m_DataStore.ContainsKey(key))
		{
			m_DataStore.Remove(key);
		}
	}

	// use this method to clear out all the data in your data storage
	public static void Clear()
	{
		m_DataStore.Clear ();
	}

	/// <summary>
	/// Returns default(T) instead of throwing when the key is missing or holds another type.
	/// </summary>
	public static T Get<T>(object key)
	{
		return Has<T>(key) ? (T) m_DataStore[key] : default(T);
	}

	public static T Get<T>(object key, T defaultVal)
	{
		return Has<T>(key) ? Get<T>(key) : defaultVal;
	}

	public static bool Has(object key)
	{
		return m_DataStore.ContainsKey(key);
	}

	/// <summary>
	/// A stored null is never "is T", so it reads as absent here.
	/// </summary>
	public static bool Has<T>(object key)
	{
		return m_DataStore.ContainsKey(key) && m_DataStore[key] is T;
	}

	public static void Dump()
	{
		// if you need to debug your data storage....call this method
		string output = "DATASTORE DUMP:\n";
		foreach(KeyValuePair<object, object> pair in m_DataStore)
		{
			output += pair.Key + " : " + pair.Value + "\n";
		}
		Debug.Log(output);
	}
}
