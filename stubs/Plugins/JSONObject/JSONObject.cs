// Replacement for the JSONObject library: real JSON through Newtonsoft.Json.
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class JSONObject
{
	public enum Type { NULL, STRING, NUMBER, OBJECT, ARRAY, BOOL, BAKED }

	static readonly JsonSerializerSettings ParseSettings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

	public Type type = Type.NULL;
	public List<JSONObject> list = new List<JSONObject>();
	public List<string> keys = new List<string>();
	public string str;
	public double n;
	public bool b;

	public JSONObject() { }

	public JSONObject(Type t) { type = t; }

	public JSONObject(JSONObject[] objs) { type = Type.ARRAY; list.AddRange(objs); }

	public JSONObject(string json, bool strict = false)
	{
		if (string.IsNullOrWhiteSpace(json)) return;
		try { Read(JsonConvert.DeserializeObject<JToken>(json, ParseSettings)); }
		catch (JsonException) { }
	}

	public static JSONObject nullJO { get { return new JSONObject(Type.NULL); } }
	public static JSONObject obj { get { return new JSONObject(Type.OBJECT); } }
	public static JSONObject arr { get { return new JSONObject(Type.ARRAY); } }
	public static JSONObject StringObject(string val) { return new JSONObject(Type.STRING) { str = val }; }
	static JSONObject Number(double val) { return new JSONObject(Type.NUMBER) { n = val }; }
	static JSONObject FloatNumber(float val) { return Number(double.Parse(val.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture)); }
	static JSONObject Bool(bool val) { return new JSONObject(Type.BOOL) { b = val }; }

	public bool IsNull { get { return type == Type.NULL; } }
	public bool IsString { get { return type == Type.STRING; } }
	public bool IsArray { get { return type == Type.ARRAY; } }
	public bool IsObject { get { return type == Type.OBJECT; } }
	public int Count { get { return list.Count; } }

	public JSONObject this[int index] { get { return index < list.Count ? list[index] : null; } }
	public JSONObject this[string name] { get { return GetField(name); } }

	public void Add(JSONObject obj)
	{
		if (obj == null) return;
		type = Type.ARRAY;
		list.Add(obj);
	}
	public void Add(string val) { Add(StringObject(val)); }

	public void AddField(string name, JSONObject obj)
	{
		if (obj == null) return;
		if (type != Type.OBJECT)
		{
			keys.Clear();
			for (int index = 0; index < list.Count; index++) keys.Add(index.ToString());
			type = Type.OBJECT;
		}
		keys.Add(name);
		list.Add(obj);
	}
	public void AddField(string name, string val) { AddField(name, StringObject(val)); }
	public void AddField(string name, float val) { AddField(name, FloatNumber(val)); }
	public void AddField(string name, double val) { AddField(name, Number(val)); }
	public void AddField(string name, int val) { AddField(name, Number(val)); }
	public void AddField(string name, long val) { AddField(name, Number(val)); }
	public void AddField(string name, bool val) { AddField(name, Bool(val)); }

	public void SetField(string name, JSONObject obj)
	{
		RemoveField(name);
		AddField(name, obj);
	}
	public void SetField(string name, float val) { SetField(name, FloatNumber(val)); }

	public void RemoveField(string name)
	{
		int index = keys.IndexOf(name);
		if (index < 0) return;
		keys.RemoveAt(index);
		list.RemoveAt(index);
	}

	public JSONObject GetField(string name)
	{
		int index = type == Type.OBJECT ? keys.IndexOf(name) : -1;
		return index < 0 ? null : list[index];
	}

	public bool HasField(string name) { return type == Type.OBJECT && keys.Contains(name); }

	public Dictionary<string, string> ToDictionary()
	{
		if (type != Type.OBJECT) return null;
		var result = new Dictionary<string, string>();
		for (int index = 0; index < list.Count; index++)
		{
			JSONObject val = list[index];
			if (val.type == Type.STRING) result[keys[index]] = val.str;
			else if (val.type == Type.NUMBER) result[keys[index]] = val.NumberText();
			else if (val.type == Type.BOOL) result[keys[index]] = val.b.ToString();
		}
		return result;
	}

	public string print(bool pretty = false) { return ToJToken().ToString(pretty ? Formatting.Indented : Formatting.None); }
	public override string ToString() { return print(); }
	public string ToString(bool pretty) { return print(pretty); }

	void Read(JToken token)
	{
		switch (token == null ? JTokenType.Null : token.Type)
		{
			case JTokenType.Object:
				type = Type.OBJECT;
				foreach (JProperty p in ((JObject)token).Properties()) { keys.Add(p.Name); list.Add(FromJToken(p.Value)); }
				break;
			case JTokenType.Array:
				type = Type.ARRAY;
				foreach (JToken item in token) list.Add(FromJToken(item));
				break;
			case JTokenType.Integer:
			case JTokenType.Float:
				type = Type.NUMBER;
				n = (double)token;
				break;
			case JTokenType.Boolean: type = Type.BOOL; b = (bool)token; break;
			case JTokenType.Null:
			case JTokenType.Undefined: type = Type.NULL; break;
			default: type = Type.STRING; str = (string)token; break;
		}
	}

	static JSONObject FromJToken(JToken token)
	{
		var result = new JSONObject();
		result.Read(token);
		return result;
	}

	string NumberText() { return n.ToString("R", CultureInfo.InvariantCulture); }

	JToken ToJToken()
	{
		switch (type)
		{
			case Type.OBJECT:
				var o = new JObject();
				for (int index = 0; index < list.Count; index++) o[keys[index]] = list[index].ToJToken();
				return o;
			case Type.ARRAY:
				var a = new JArray();
				foreach (JSONObject item in list) a.Add(item.ToJToken());
				return a;
			case Type.STRING: return new JValue(str);
			case Type.NUMBER: return new JRaw(NumberText());
			case Type.BOOL: return new JValue(b);
			default: return JValue.CreateNull();
		}
	}
}
