// Stand-in for Unity's serialization: builds prefab definitions (002_Assets/Resources/*.prefab.json), gives their
// serialized fields what a saved scene gives (placeholders), and clones objects for Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Text.Json;

namespace UnityEngine
{
	internal static class Serialization
	{
		const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
		static readonly Dictionary<string, Type> s_Types = new Dictionary<string, Type>();

		// ---- prefab definitions ----

		/// <summary>Builds a prefab asset (not in the scene, no messages) from its definition.</summary>
		internal static GameObject BuildAsset(string name, string json)
		{
			using (JsonDocument doc = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }))
			{
				var go = new GameObject(name, true);
				var pending = new List<KeyValuePair<object, JsonElement>>();
				Build(go, doc.RootElement, pending);
				foreach (var kv in pending)
					SetFields(kv.Key, kv.Value, go);
				foreach (var kv in pending)
					if (kv.Key is Component c)
						FillPlaceholders(c, c, 0, "", kv.Value.ValueKind == JsonValueKind.Object ? kv.Value.EnumerateObject().Select(p => p.Name).ToList() : null);
				return go;
			}
		}

		static void Build(GameObject go, JsonElement def, List<KeyValuePair<object, JsonElement>> pending)
		{
			if (def.TryGetProperty("active", out JsonElement active))
				go.m_ActiveSelf = active.GetBoolean();
			if (def.TryGetProperty("tag", out JsonElement tag))
				go.tag = tag.GetString();
			if (def.TryGetProperty("layer", out JsonElement layer))
				go.layer = layer.GetInt32();
			if (def.TryGetProperty("components", out JsonElement components))
				foreach (JsonElement entry in components.EnumerateArray())
				{
					string typeName = entry.ValueKind == JsonValueKind.String ? entry.GetString() : entry.GetProperty("type").GetString();
					Type type = FindType(typeName) ?? throw new ArgumentException("Unknown component type '" + typeName + "' in prefab " + go.transform.root.name);
					Component c = go.GetComponent(type) is Component existing && existing.GetType() == type ? existing : go.AddComponent(type);
					pending.Add(new KeyValuePair<object, JsonElement>(c, entry.ValueKind == JsonValueKind.Object && entry.TryGetProperty("fields", out JsonElement f) ? f : default(JsonElement)));
				}
			if (def.TryGetProperty("children", out JsonElement children))
				foreach (JsonElement childDef in children.EnumerateArray())
				{
					var child = new GameObject(childDef.GetProperty("name").GetString(), true);
					child.transform.SetParent(go.transform, false);
					Build(child, childDef, pending);
				}
		}

		internal static Type FindType(string name)
		{
			if (s_Types.TryGetValue(name, out Type found))
				return found;
			AssemblyLoadContext context = AssemblyLoadContext.GetLoadContext(typeof(Object).Assembly);
			foreach (string scripts in new[] { "Assembly-CSharp", "Assembly-CSharp-firstpass" })
				try { context.LoadFromAssemblyName(new AssemblyName(scripts)); } catch (System.IO.FileNotFoundException) { }
			foreach (Assembly a in context.Assemblies)
			{
				found = a.GetType(name) ?? a.GetTypes().FirstOrDefault(t => t.Name == name && typeof(Component).IsAssignableFrom(t));
				if (found != null)
					break;
			}
			return s_Types[name] = found;
		}

		static void SetFields(object target, JsonElement fields, GameObject root)
		{
			if (fields.ValueKind != JsonValueKind.Object)
				return;
			foreach (JsonProperty p in fields.EnumerateObject())
			{
				FieldInfo field = FindField(target.GetType(), p.Name);
				if (field != null)
				{
					field.SetValue(target, FromJson(p.Value, field.FieldType, root));
					continue;
				}
				PropertyInfo prop = target.GetType().GetProperty(p.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				if (prop == null || !prop.CanWrite)
					throw new ArgumentException("No field or property '" + p.Name + "' on " + target.GetType().Name + " in prefab " + root.name);
				prop.SetValue(target, FromJson(p.Value, prop.PropertyType, root));
			}
		}

		static FieldInfo FindField(Type type, string name)
		{
			for (Type t = type; t != null; t = t.BaseType)
			{
				FieldInfo f = t.GetField(name, Fields);
				if (f != null && !f.IsStatic)
					return f;
			}
			return null;
		}

		static object FromJson(JsonElement v, Type type, GameObject root)
		{
			if (v.ValueKind == JsonValueKind.Null)
				return null;
			if (type == typeof(string))
				return v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();
			if (type.IsEnum)
				return v.ValueKind == JsonValueKind.String ? Enum.Parse(type, v.GetString()) : Enum.ToObject(type, v.GetInt64());
			if (type.IsPrimitive || type == typeof(decimal))
				return type == typeof(bool) ? v.GetBoolean() : System.Convert.ChangeType(v.GetDouble(), type);
			if (typeof(Object).IsAssignableFrom(type))
				return Reference(v.GetString(), type, root);
			if (type.IsArray)
			{
				JsonElement[] items = v.EnumerateArray().ToArray();
				Array array = Array.CreateInstance(type.GetElementType(), items.Length);
				for (int i = 0; i < items.Length; i++)
					array.SetValue(FromJson(items[i], type.GetElementType(), root), i);
				return array;
			}
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
			{
				var list = (IList)Activator.CreateInstance(type);
				foreach (JsonElement item in v.EnumerateArray())
					list.Add(FromJson(item, type.GetGenericArguments()[0], root));
				return list;
			}
			object value = Create(type);
			if (v.ValueKind == JsonValueKind.Array)
			{
				FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public);
				int i = 0;
				foreach (JsonElement item in v.EnumerateArray())
					fields[i].SetValue(value, FromJson(item, fields[i++].FieldType, root));
			}
			else
				SetFields(value, v, root);
			return value;
		}

		/// <summary>A reference in a definition: a path in the prefab's hierarchy ("" for its root), else a resource path.</summary>
		static Object Reference(string path, Type type, GameObject root)
		{
			Transform t = path == "" ? root.transform : root.transform.Find(path);
			if (t != null)
				return type == typeof(GameObject) || type == typeof(Object) ? t.gameObject : (Object)t.gameObject.GetComponent(type);
			return Resources.Load(path, type);
		}

		static object Create(Type type)
		{
			return type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
				? Activator.CreateInstance(type, true)
				: RuntimeHelpers.GetUninitializedObject(type);
		}

		// ---- what a saved scene gives ----

		static bool IsSerialized(FieldInfo f)
		{
			if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsNotSerialized)
				return false;
			if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null)
				return false;
			return IsSerializableType(f.FieldType);
		}

		static bool IsSerializableType(Type t)
		{
			if (t.IsArray)
				return t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType());
			if (t.IsGenericType)
				return t.GetGenericTypeDefinition() == typeof(List<>) && IsSerializableType(t.GetGenericArguments()[0]);
			if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t))
				return true;
			if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract)
				return false;
			return t.IsValueType ? t.Namespace == "UnityEngine" || t.IsSerializable : t.IsSerializable;
		}

		static IEnumerable<FieldInfo> SerializedFields(Type type)
		{
			for (Type t = type; t != null && t.Assembly != typeof(Object).Assembly; t = t.BaseType)
				foreach (FieldInfo f in t.GetFields(Fields))
					if (IsSerialized(f))
						yield return f;
		}

		/// <summary>Gives a component's serialized fields what a saved scene gives: "" for strings, empty arrays and lists,
		/// [Serializable] values created and, one level deep, for each Object reference the child of the field's name that
		/// the definition holds, else a blank placeholder (also inside its [Serializable] values, named after the field).
		/// The same goes for the empty slots of an array or list of Object references that the component starts with.
		/// A field that the definition sets, even to null, keeps what it sets.</summary>
		static void FillPlaceholders(object target, Component owner, int depth, string prefix, List<string> defined = null)
		{
			if (prefix.Split('.').Length > 7)
				return;
			foreach (FieldInfo f in SerializedFields(target.GetType()))
			{
				if (defined != null && defined.Contains(f.Name))
					continue;
				object existing = f.GetValue(target);
				Type t = f.FieldType;
				if (t.IsValueType && !t.IsPrimitive && !t.IsEnum && t.Namespace != "UnityEngine")
				{
					FillPlaceholders(existing, owner, depth, prefix + f.Name + ".");
					f.SetValue(target, existing);
					continue;
				}
				if (existing is IList items && typeof(Object).IsAssignableFrom(t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0]))
				{
					Type element = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
					for (int i = 0; i < items.Count && depth == 0; i++)
						if (!(items[i] is Object item && item))
							items[i] = Placeholder(element, prefix + f.Name + i, owner);
					continue;
				}
				if (existing != null && !(existing is Object o && !o))
					continue;
				object value = null;
				if (t == typeof(string))
					value = "";
				else if (t.IsArray)
					value = Array.CreateInstance(t.GetElementType(), 0);
				else if (t.IsGenericType)
					value = Activator.CreateInstance(t);
				else if (typeof(Object).IsAssignableFrom(t))
				{
					if (depth == 0 && f.GetCustomAttribute<HideInInspector>() == null)
						value = Placeholder(t, prefix + f.Name, owner);
				}
				else if (!t.IsValueType)
				{
					value = Create(t);
					FillPlaceholders(value, owner, depth, prefix + f.Name + ".");
				}
				if (value != null)
					f.SetValue(target, value);
			}
		}

		static Object Placeholder(Type t, string name, Component owner)
		{
			if (t.IsAbstract || t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour))
				return null;
			if (t == typeof(GameObject) || typeof(Component).IsAssignableFrom(t))
			{
				Transform defined = owner.transform.Find(name);
				if (defined != null && (t == typeof(GameObject) || defined.GetComponent(t) != null))
					return t == typeof(GameObject) ? defined.gameObject : (Object)defined.GetComponent(t);
				var child = new GameObject(name, true);
				child.transform.SetParent(owner.transform, false);
				if (t == typeof(GameObject))
					return child;
				if (t == typeof(Transform))
					return child.transform;
				Component c = child.AddComponent(t);
				FillPlaceholders(c, c, 1, "");
				return c;
			}
			var asset = (Object)Activator.CreateInstance(t, true);
			asset.name = name;
			return asset;
		}

		// ---- Instantiate ----

		internal static Object Clone(Object original, Transform parent, bool deferActivate = false)
		{
			if (!(original is GameObject) && !(original is Component))
				return original.CloneAsset();
			GameObject source = original as GameObject ?? ((Component)original).gameObject;
			var map = new Dictionary<Object, Object>();
			GameObject copy = CloneHierarchy(source, map);
			copy.name = source.name + "(Clone)";
			foreach (var kv in map.ToArray())
				if (kv.Key is Component c && !(c is Transform))
					CopyFields(c, (Component)kv.Value, map);
			if (parent != null)
				copy.transform.SetParent(parent, false);
			if (!deferActivate)
				Activate(copy);
			return map[original];
		}

		internal static void Activate(Object clone)
		{
			GameObject go = clone as GameObject ?? (clone as Component)?.gameObject;
			if (go == null || !go.m_IsAsset)
				return;
			Transform parent = go.transform.parent;
			if (parent != null && parent.gameObject.m_IsAsset)
				return;
			PlayerLoop.SetAsset(go, false);
			PlayerLoop.RefreshActive(go);
		}

		static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
		{
			var copy = new GameObject(source.name, true) { tag = source.tag, layer = source.layer };
			copy.m_ActiveSelf = source.m_ActiveSelf;
			map[source] = copy;
			foreach (Component c in source.m_Components)
			{
				if (c.m_Destroyed)
					continue;
				if (c is Transform t)
				{
					copy.transform.m_LocalPosition = t.m_LocalPosition;
					copy.transform.m_LocalRotation = t.m_LocalRotation;
					copy.transform.m_LocalScale = t.m_LocalScale;
					map[t] = copy.transform;
					continue;
				}
				var cc = (Component)Activator.CreateInstance(c.GetType(), true);
				copy.AttachComponent(cc);
				map[c] = cc;
			}
			foreach (Transform child in source.transform.m_Children)
			{
				GameObject childCopy = CloneHierarchy(child.gameObject, map);
				childCopy.transform.m_Parent = copy.transform;
				copy.transform.m_Children.Add(childCopy.transform);
			}
			return copy;
		}

		static void CopyFields(object from, object to, Dictionary<Object, Object> map)
		{
			for (Type t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType)
			{
				bool engine = t.Assembly == typeof(Object).Assembly;
				foreach (FieldInfo f in t.GetFields(Fields))
					if (engine ? !f.IsStatic && !f.IsNotSerialized && !f.IsInitOnly : IsSerialized(f))
						f.SetValue(to, CopyValue(f.GetValue(from), map));
			}
			if (from is Behaviour b)
				((Behaviour)to).enabled = b.enabled;
		}

		static object CopyValue(object v, Dictionary<Object, Object> map)
		{
			switch (v)
			{
				case null:
					return null;
				case Object o:
					return map.TryGetValue(o, out Object mapped) ? mapped : o;
				case string _:
					return v;
				case Array a:
					Array array = (Array)a.Clone();
					for (int i = 0; i < array.Length; i++)
						array.SetValue(CopyValue(a.GetValue(i), map), i);
					return array;
			}
			Type type = v.GetType();
			if (type.IsValueType)
			{
				// a struct's own copy (the box v), its references to objects pointing into the copy
				foreach (FieldInfo f in type.GetFields(Fields))
					if (typeof(Object).IsAssignableFrom(f.FieldType))
						f.SetValue(v, CopyValue(f.GetValue(v), map));
				return v;
			}
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
			{
				var list = (IList)Activator.CreateInstance(type);
				foreach (object item in (IList)v)
					list.Add(CopyValue(item, map));
				return list;
			}
			if (!type.IsSerializable || typeof(Delegate).IsAssignableFrom(type))
				return v;
			object copy = Create(type);
			CopyFields(v, copy, map);
			return copy;
		}
	}
}
