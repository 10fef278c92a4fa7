using UnityEngine;

public static class JSONObjectExtensions
{
	//Typed field reads: a missing key, a null, or a value of another JSON type gives the default
	public static JSONObject Get(this JSONObject json, string key, JSONObject defaultValue)
	{
		JSONObject field = GetValue(json, key);
		return field != null ? field : defaultValue;
	}
	
	public static string Get(this JSONObject json, string key, string defaultValue)
	{
		JSONObject field = GetValue(json, key);
		return (field != null && field.type == JSONObject.Type.STRING) ? field.str : defaultValue;
	}
	
	public static bool Get(this JSONObject json, string key, bool defaultValue)
	{
		JSONObject field = GetValue(json, key);
		return (field != null && field.type == JSONObject.Type.BOOL) ? field.b : defaultValue;
	}
	
	public static double Get(this JSONObject json, string key, double defaultValue)
	{
		JSONObject field = GetValue(json, key);
		return (field != null && field.type == JSONObject.Type.NUMBER) ? field.n : defaultValue;
	}
	
	public static float Get(this JSONObject json, string key, float defaultValue)
	{
		double number;
		return TryGetNumber(json, key, float.MinValue, float.MaxValue, out number) ? (float)number : defaultValue;
	}
	
	public static int Get(this JSONObject json, string key, int defaultValue)
	{
		double number;
		return TryGetNumber(json, key, int.MinValue, int.MaxValue, out number) ? (int)number : defaultValue;
	}
	
	public static uint Get(this JSONObject json, string key, uint defaultValue)
	{
		double number;
		return TryGetNumber(json, key, uint.MinValue, uint.MaxValue, out number) ? (uint)number : defaultValue;
	}
	
	public static long Get(this JSONObject json, string key, long defaultValue)
	{
		double number;
		return TryGetNumber(json, key, long.MinValue, long.MaxValue, out number) ? (long)number : defaultValue;
	}
	
	public static T Get<T>(this JSONObject json, string key, T defaultValue)
	{
		object value = defaultValue;
		if (typeof(T) == typeof(string)) value = json.Get(key, (string)value);
		else if (typeof(T) == typeof(int)) value = json.Get(key, (int)value);
		else if (typeof(T) == typeof(uint)) value = json.Get(key, (uint)value);
		else if (typeof(T) == typeof(long)) value = json.Get(key, (long)value);
		else if (typeof(T) == typeof(float)) value = json.Get(key, (float)value);
		else if (typeof(T) == typeof(double)) value = json.Get(key, (double)value);
		else if (typeof(T) == typeof(bool)) value = json.Get(key, (bool)value);
		else if (typeof(T) == typeof(JSONObject)) value = json.Get(key, (JSONObject)value);
		else Debug.LogWarning("JSONObjectExtensions.Get() --> unsupported type " + typeof(T).Name + " for key " + key);
		return (T)value;
	}
	
	//Enums are written by name (see ShooterData.ToJSON, StarReward.ToJSON)
	public static T GetEnum<T>(this JSONObject json, string key, T defaultValue) where T : struct
	{
		string name = json.Get(key, string.Empty);
		return name.ParseEnum(defaultValue);
	}
	
	//Basic classes, as in JSONUtils
	public static Color ReadColor(this JSONObject json)
	{
		return JSONUtils.ReadColor(json);
	}
	
	public static Vector2 ReadVector2(this JSONObject json)
	{
		return JSONUtils.ReadVector2(json);
	}
	
	public static Vector3 ReadVector3(this JSONObject json)
	{
		return JSONUtils.ReadVector3(json);
	}
	
	public static Quaternion ReadQuaternion(this JSONObject json)
	{
		return JSONUtils.ReadQuaternion(json);
	}
	
	private static JSONObject GetValue(JSONObject json, string key)
	{
		JSONObject field = json != null ? json.GetField(key) : null;
		return (field != null && field.type != JSONObject.Type.NULL) ? field : null;
	}
	
	private static bool TryGetNumber(JSONObject json, string key, double min, double max, out double number)
	{
		JSONObject field = GetValue(json, key);
		number = (field != null && field.type == JSONObject.Type.NUMBER) ? field.n : double.NaN;
		return number >= min && number <= max;
	}
}
