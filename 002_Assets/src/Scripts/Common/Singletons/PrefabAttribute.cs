using System;

/// <summary>
/// Names the prefab (a path under Resources) that Singleton<T>.Instance instantiates
/// when no live instance of the class exists.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class PrefabAttribute : Attribute
{
	public readonly string Path;

	public PrefabAttribute(string path)
	{
		Path = path;
	}
}
