// Stand-in for UnityEngine.Resources: reads under Application.dataPath/Resources. A prefab is "<path>.prefab.json",
// a TextAsset any other file of that name; missing art is a blank placeholder; a missing prefab or text is null.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
	public class TextAsset : Object
	{
		readonly byte[] m_Bytes;
		internal TextAsset(byte[] bytes) { m_Bytes = bytes; }
		public string text { get { return System.Text.Encoding.UTF8.GetString(m_Bytes); } }
		public byte[] bytes { get { return m_Bytes; } }
	}

	public class ResourceRequest : AsyncOperation
	{
		public Object asset { get; internal set; }
	}

	public static class Resources
	{
		const string PrefabExtension = ".prefab.json";
		static readonly Dictionary<string, Object> s_Cache = new Dictionary<string, Object>();

		static string Root { get { return Path.Combine(Application.dataPath, "Resources"); } }

		internal static void Reset() { s_Cache.Clear(); }

		public static Object Load(string path) { return Load(path, typeof(Object)); }
		public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }

		public static Object Load(string path, Type type)
		{
			string key = path + "|" + type.FullName;
			if (s_Cache.TryGetValue(key, out Object cached) && cached)
				return cached;
			return s_Cache[key] = Find(path.TrimEnd('/'), type);
		}

		static Object Find(string path, Type type)
		{
			string file = Folder(Path.GetDirectoryName(path)) is string folder ? Path.Combine(folder, Path.GetFileName(path)) : Path.Combine(Root, path);
			bool wantsPrefab = type == typeof(Object) || type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type);
			if (wantsPrefab && File.Exists(file + PrefabExtension))
			{
				GameObject prefab = Prefab(file + PrefabExtension);
				return typeof(Component).IsAssignableFrom(type) ? prefab.GetComponent(type) : prefab;
			}
			if (type == typeof(Object) || type == typeof(TextAsset))
			{
				string dir = Path.GetDirectoryName(file);
				string text = Directory.Exists(dir)
					? Directory.GetFiles(dir, Path.GetFileName(file) + ".*").FirstOrDefault(f => !f.EndsWith(PrefabExtension))
					: null;
				if (text != null)
					return new TextAsset(File.ReadAllBytes(text)) { name = Path.GetFileName(path) };
			}
			if (wantsPrefab || type == typeof(TextAsset) || type.IsAbstract)
				return null;
			var art = (Object)Activator.CreateInstance(type, true);
			art.name = Path.GetFileName(path);
			return art;
		}

		// Unity's resource paths are not case-sensitive: "Prefabs/PlayField/..." and "Prefabs/Playfield/..." name one folder.
		static string Folder(string path)
		{
			string dir = Root;
			foreach (string part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
			{
				dir = Directory.Exists(dir) ? Directory.GetDirectories(dir).FirstOrDefault(d => string.Equals(Path.GetFileName(d), part, StringComparison.OrdinalIgnoreCase)) : null;
				if (dir == null)
					return null;
			}
			return dir;
		}

		static GameObject Prefab(string file)
		{
			string name = Path.GetFileName(file);
			return Serialization.BuildAsset(name.Substring(0, name.Length - PrefabExtension.Length), File.ReadAllText(file));
		}

		public static T[] LoadAll<T>(string path) where T : Object
		{
			string dir = Path.Combine(Root, path);
			if (!Directory.Exists(dir))
				return new T[0];
			return Directory.GetFiles(dir, "*" + PrefabExtension).OrderBy(f => f, StringComparer.Ordinal)
				.Select(f => Load<T>(Path.Combine(path, Path.GetFileName(f).Substring(0, Path.GetFileName(f).Length - PrefabExtension.Length))))
				.Where(o => o != null).ToArray();
		}

		public static ResourceRequest LoadAsync<T>(string path) where T : Object
		{
			return new ResourceRequest { asset = Load<T>(path), isDone = true, progress = 1f };
		}

		public static AsyncOperation UnloadUnusedAssets() { return new AsyncOperation { isDone = true, progress = 1f }; }
	}
}
