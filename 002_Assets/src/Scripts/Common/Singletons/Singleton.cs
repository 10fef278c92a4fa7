using System;
using UnityEngine;

/// <summary>
/// Base of the managers that live once. Instance finds the live one in the scene, or
/// creates it: from the prefab that the class names with [Prefab("path")], else on a
/// new GameObject. A destroyed instance is null, so the next Instance creates it again.
/// </summary>
public abstract class Singleton<T> : CBaseComponent where T : Singleton<T>
{
	private static T ms_Instance;

	/// <summary>
	/// True while a live instance exists; never creates one.
	/// </summary>
	public static bool IsAwake
	{
		get { return Live != null; }
	}

	public static T Instance
	{
		get
		{
			T live = Live;
			if (live != null)
			{
				return live;
			}

			return ms_Instance = Create();
		}
	}

	private static T Live
	{
		get
		{
			if (ms_Instance == null)
			{
				ms_Instance = UnityEngine.Object.FindObjectOfType<T>();
			}

			return ms_Instance;
		}
	}

	private static T Create()
	{
		PrefabAttribute prefabAttribute = (PrefabAttribute)Attribute.GetCustomAttribute(typeof(T), typeof(PrefabAttribute));
		if (prefabAttribute != null)
		{
			GameObject prefab = Resources.Load<GameObject>(prefabAttribute.Path);
			if (prefab != null)
			{
				GameObject clone = (GameObject)UnityEngine.Object.Instantiate(prefab);
				clone.name = prefab.name;
				T component = clone.GetComponent<T>();
				if (component != null)
				{
					return component;
				}

				Debug.LogError("Singleton.Create() --> prefab \"" + prefabAttribute.Path + "\" has no " + typeof(T).Name);
				UnityEngine.Object.Destroy(clone);
			}
			else
			{
				Debug.LogWarning("Singleton.Create() --> prefab \"" + prefabAttribute.Path + "\" not found, creating a bare " + typeof(T).Name);
			}
		}

		return new GameObject(typeof(T).Name).AddComponent<T>();
	}

	protected virtual void OnApplicationQuit()
	{
		// intentionally empty. Subclasses that tear down on quit override it
	}
}
