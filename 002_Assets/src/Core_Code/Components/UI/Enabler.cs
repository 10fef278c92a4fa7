using UnityEngine;

/// <summary>
/// Simple script to enable this object
/// </summary>
public class Enabler : MonoBehaviour
{
	/// <summary>
	/// There is no matching disable here.
	/// </summary>
	public void Enable()
	{
		gameObject.SetActive(true);
	}
}
