/*
 * Destroys its object on Awake in non-debug builds.
 */
using UnityEngine;

public class DebugObj : CBaseComponent
{
	void Awake()
	{
		if(!Debug.isDebugBuild)
		{
			Destroy(_gameobject);
		}
	}
}
