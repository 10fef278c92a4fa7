/*
 * Turns an object's prefab name, world position and rotation quaternion into one text line, and
 * rebuilds an instance from such a line. Fields are separated by '|' and values by ','. Numbers
 * use the invariant culture so the decimal mark is always '.', which keeps it from clashing with
 * the ',' separator.
 */
using System.Globalization;
using UnityEngine;

public class SerializablePrefab : CBaseComponent
{
    public const char FieldSeparator = '|';
    public const char ValueSeparator = ',';
    
    public string PrefabName = string.Empty;
    
    public string Serialize()
    {
        string temp = PrefabName + FieldSeparator;
        
        // position
        temp += string.Empty + transform.position.x.ToString(CultureInfo.InvariantCulture) + ValueSeparator + transform.position.y.ToString(CultureInfo.InvariantCulture) + ValueSeparator + transform.position.z.ToString(CultureInfo.InvariantCulture) + FieldSeparator;

        // rotation
        temp += string.Empty + transform.rotation.x.ToString(CultureInfo.InvariantCulture) + ValueSeparator + transform.rotation.y.ToString(CultureInfo.InvariantCulture) + ValueSeparator + transform.rotation.z.ToString(CultureInfo.InvariantCulture) + ValueSeparator + transform.rotation.w.ToString(CultureInfo.InvariantCulture) + FieldSeparator;

        // The result ends with a trailing '|', as in "Name|1,0,2.5|0,0,0,1|", so Split yields an
        // empty last field that Deserialize ignores.
        return temp;
    }

    public static GameObject Deserialize(string serializedString)
    {
        string[] fields  = serializedString.Split(FieldSeparator);
        
        // prefab
        string prefabName = fields[0];
        
        // The name must match a prefab under Prefabs/Playfield for Instantiate to receive a
        // prefab.
        GameObject prefab = Resources.Load<GameObject>("Prefabs/Playfield/" + prefabName);

        // position
        string[] values = fields[1].Split(ValueSeparator);

        var position = new Vector3(float.Parse(values[0], CultureInfo.InvariantCulture), float.Parse(values[1], CultureInfo.InvariantCulture), float.Parse(values[2], CultureInfo.InvariantCulture));

        // rotation
        values = fields[2].Split(ValueSeparator);
        
        // The four values are raw quaternion components in x, y, z, w order, not Euler angles.
        var rotation = new Quaternion(float.Parse(values[0], CultureInfo.InvariantCulture), float.Parse(values[1], CultureInfo.InvariantCulture), float.Parse(values[2], CultureInfo.InvariantCulture), float.Parse(values[3], CultureInfo.InvariantCulture));
        
        return Instantiate(prefab, position, rotation) as GameObject;
    }
}
