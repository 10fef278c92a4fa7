/*
 * Converts Unity value types (colours, vectors, rotations, transforms and animation curves) to and
 * from JSONObject. Writers omit any component equal to its default: 1 for Color channels, 255 for
 * Color32 channels and 0 for vector components. Readers supply those same defaults for absent
 * fields, so a round trip restores the values while keeping the JSON small. Readers accept
 * lowercase or uppercase keys and prefer lowercase, and colours may also be stored as a string.
 * Rotations are stored as Euler angles.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

public abstract class JSONUtils
{
	//Basic classes
	public static Color ReadColor(JSONObject json)
	{
		if (json == null || json.IsNull) return Color.white;
		if (json.IsObject)
		{
			// The lowercase key wins when both exist. With neither present, the default of 1
			// passed to Get is used, so {} reads as opaque white.
			float r = json.HasField("r") ? json.Get("r", 1f) : json.Get("R", 1f);
			float g = json.HasField("g") ? json.Get("g", 1f) : json.Get("G", 1f);
			float b = json.HasField("b") ? json.Get("b", 1f) : json.Get("B", 1f);
			float a = json.HasField("a") ? json.Get("a", 1f) : json.Get("A", 1f);
			return new Color(r, g, b, a);
		}
		if (json.IsString)
		{
			// A string, such as the output of WriteColorHex, is parsed with white as the fallback.
			return (json.str.Parse(Color.white));
		}
		return Color.white;
	}
	
	public static Color32 ReadColor32(JSONObject json)
	{
		if (json.IsObject)
		{
			// Channels are read as floats in the 0-255 range. Convert.ToByte rounds them (127.6
			// becomes 128) and throws OverflowException for values outside 0-255.
			float r = json.HasField("r") ? json.Get("r", 255f) : json.Get("R", 255f);
			float g = json.HasField("g") ? json.Get("g", 255f) : json.Get("G", 255f);
			float b = json.HasField("b") ? json.Get("b", 255f) : json.Get("B", 255f);
			float a = json.HasField("a") ? json.Get("a", 255f) : json.Get("A", 255f);
			return new Color32(Convert.ToByte(r), Convert.ToByte(g), Convert.ToByte(b), Convert.ToByte(a));
		}
		else if (json.IsString)
		{
			// The string form is parsed as a Color and then cast to Color32.
			return (Color32)(json.str.Parse(Color.white));
		}
		return (Color32)Color.white;
	}
	
	public static Vector2 ReadVector2(JSONObject json)
	{
		// Any missing component reads as 0, so {} gives Vector2.zero.
		return new Vector2
		{
			x = json.HasField("x") ? json.Get("x", 0f) : json.Get("X", 0f),
			y = json.HasField("y") ? json.Get("y", 0f) : json.Get("Y", 0f)
		};
	}
	
	public static Vector3 ReadVector3(JSONObject json)
	{
		// Builds on ReadVector2 through Unity's implicit Vector2-to-Vector3 conversion, then adds
		// z. ReadVector4 extends this in the same way with w.
		Vector3 newVec = ReadVector2(json);
		newVec.z = json.HasField("z") ? json.Get("z", 0f) : json.Get("Z", 0f);
		return newVec;
	}
	
	public static Vector4 ReadVector4(JSONObject json)
	{
		Vector4 newVec = ReadVector3(json);
		newVec.w = json.HasField("w") ? json.Get("w", 0f) : json.Get("W", 0f);
		return newVec;
	}

	public static Quaternion ReadQuaternion(JSONObject json)
	{
		Vector3 newVec = ReadVector3(json);
		// The x, y and z values are Euler angles in degrees, matching WriteQuaternion.
		return Quaternion.Euler(newVec);
	}
	
	public static void ReadTransform(JSONObject json, ref Transform transform)
	{
		// A missing block reads as an empty object and so as zeros. An absent "scale" therefore
		// gives a scale of (0,0,0), not (1,1,1).
		transform.localPosition = ReadVector3(json.Get("position", new JSONObject()));
		transform.localRotation = ReadQuaternion(json.Get("rotation", new JSONObject()));
		transform.localScale = ReadVector3(json.Get("scale", new JSONObject()));
	}
	
	public static void ReadAnimationCurve(JSONObject json, ref AnimationCurve curve)
	{
		var frames = new List<Keyframe>();

		var jkeys = json.Get("keys", new JSONObject());
		// Each key stores x as time, y as value, z as in-tangent and w as out-tangent, mirroring
		// WriteAnimationCurve.
		foreach (var jframe in jkeys.list)
		{
			var keyframe = ReadVector4(jframe);
			var frame = new Keyframe(keyframe.x, keyframe.y, keyframe.z, keyframe.w);
			frames.Add(frame);
		}
		
		// Wrap modes are parsed by name, with WrapMode.Default passed as the fallback for an empty
		// string.
		curve.preWrapMode = json.Get("preWrap", string.Empty).ParseEnum(WrapMode.Default);
		curve.postWrapMode = json.Get("postWrap", string.Empty).ParseEnum(WrapMode.Default);
		curve.keys = frames.ToArray();
	}
	
	/// <summary>
	/// Reads the same format as the ref overload but returns a new curve instead of filling an
	/// existing one.
	/// </summary>
	public static AnimationCurve ReadAnimationCurve(JSONObject json)
	{
		var frames = new List<Keyframe>();
		
		var jkeys = json.Get("keys", new JSONObject());
		foreach (var jframe in jkeys.list)
		{
			var keyframe = ReadVector4(jframe);
			var frame = new Keyframe(keyframe.x, keyframe.y, keyframe.z, keyframe.w);
			frames.Add(frame);
		}
		
		return new AnimationCurve()
		{
			preWrapMode = json.Get("preWrap", string.Empty).ParseEnum(WrapMode.Default),
			postWrapMode = json.Get("postWrap", string.Empty).ParseEnum(WrapMode.Default),
			keys = frames.ToArray()
		};
	}
	
	//Write basic classes
	public static JSONObject WriteColor(Color color)
	{
		var json = new JSONObject();
		
		// Channels at 1 are left out, so opaque white writes as {}.
		if (!Mathf.Approximately(color.r, 1f)) json.AddField("r", color.r);
		if (!Mathf.Approximately(color.g, 1f)) json.AddField("g", color.g);
		if (!Mathf.Approximately(color.b, 1f)) json.AddField("b", color.b);
		if (!Mathf.Approximately(color.a, 1f)) json.AddField("a", color.a);
		
		return json;
	}
	
	public static JSONObject WriteColor32(Color32 color32)
	{
		var json = new JSONObject();
		
		// Channels at 255 are left out, so opaque red (255,0,0,255) writes as {"g":0,"b":0}.
		if (color32.r != 255) json.AddField("r", (int)color32.r);
		if (color32.g != 255) json.AddField("g", (int)color32.g);
		if (color32.b != 255) json.AddField("b", (int)color32.b);
		if (color32.a != 255) json.AddField("a", (int)color32.a);
		
		return json;
	}
	
	public static JSONObject WriteColorHex(Color color)
	{
		// The Color converts implicitly to Color32, so each channel is quantised to a byte before
		// the hex string is made.
		return (WriteColor32Hex(color));
	}
	
	public static JSONObject WriteColor32Hex(Color32 color32)
	{
		return JSONObject.StringObject(color32.ToHexStringRGBA());
	}
	
	public static JSONObject WriteVector2(Vector2 vector2)
	{
		var json = new JSONObject();
		
		// Mathf.Approximately absorbs float noise, so a component like 1e-7 is treated as zero and
		// dropped.
		if (!Mathf.Approximately(vector2.x, 0f)) json.AddField("x", vector2.x);
		if (!Mathf.Approximately(vector2.y, 0f)) json.AddField("y", vector2.y);
		
		return json;
	}
	
	public static JSONObject WriteVector3(Vector3 vector3)
	{
		var json = WriteVector2(vector3);
		
		if (!Mathf.Approximately(vector3.z, 0f)) json.AddField("z", vector3.z);
		
		return json;
	}
	
	public static JSONObject WriteVector4(Vector4 vector4)
	{
		var json = WriteVector3(vector4);
		
		if (!Mathf.Approximately(vector4.w, 0f)) json.AddField("w", vector4.w);
		
		return json;
	}
	
	public static JSONObject WriteQuaternion(Quaternion quaternion)
	{
		// eulerAngles reports each angle in 0-360, so a rotation of -90 degrees is written as 270.
		return WriteVector3(quaternion.eulerAngles);
	}
	
	public static JSONObject WriteTransform(Transform transform)
	{
		var positionJson = WriteVector3(transform.localPosition);
		var rotationJson = WriteQuaternion(transform.localRotation);
		var scaleJson = WriteVector3(transform.localScale);
		
		var json = new JSONObject();
		// All three keys are always written, even when a block is empty, for example position {}
		// at the origin.
		json.AddField("position", positionJson);
		json.AddField("rotation", rotationJson);
		json.AddField("scale", scaleJson);
		
		return json;
	}
	
	public static JSONObject WriteAnimationCurve(AnimationCurve curve)
	{
		var jframeList = new List<JSONObject>();

		for (var i = 0; i < curve.keys.Length; i++)
		{
			var keyframe = curve.keys[i];
			// Each keyframe is packed into a Vector4, so zero time, value or tangents are omitted
			// and read back as 0.
			var frame = new Vector4(keyframe.time, keyframe.value, keyframe.inTangent, keyframe.outTangent);
			var jvec4 = WriteVector4(frame);
			jframeList.Add(jvec4);
		}
		
		var json = new JSONObject();
		json.AddField("keys", new JSONObject(jframeList.ToArray()));
		// Wrap modes are written as enum names, which ReadAnimationCurve turns back into values
		// with ParseEnum.
		json.AddField("preWrap", curve.preWrapMode.ToString());
		json.AddField("postWrap", curve.postWrapMode.ToString());
		
		return json;
	}
}
