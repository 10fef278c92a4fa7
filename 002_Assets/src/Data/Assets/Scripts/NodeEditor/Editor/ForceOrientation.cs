/*
 * Every LateUpdate, sets the object's yaw to its bearing from the world origin on the XZ plane,
 * optionally snapped by Type, and keeps its X and Z rotation angles.
 */
using UnityEngine;

namespace StandaloneEditor
{
	public class ForceOrientation : CBaseComponent
	{
		// Properties...

		public enum OrientationType
		{
			CenterFree,
			CenterSnap15,
			CenterSnap45,
			CenterSnap90
		}

		public OrientationType Type;

		// Methods...

		private void LateUpdate()
		{
			float angle = Vector3.Angle(Vector3.forward, new Vector3(transform.position.x, 0f, transform.position.z));

			// Vector3.Angle is unsigned (0 to 180), so a negative x flips the sign: a position at
			// (-1, 0, 1) gives -45.
			if(transform.position.x < 0f)
			{
				angle = -angle;
			}

			switch(Type)
			{
				case OrientationType.CenterFree:
				default:
					break;
				case OrientationType.CenterSnap15:
					angle = angle.Round(15f);
					break;
				case OrientationType.CenterSnap45:
					angle = angle.Round(45f);
					break;
				case OrientationType.CenterSnap90:
					angle = angle.Round(90f);
					break;
			}

			Vector3 euler = transform.rotation.eulerAngles;
			euler.y = angle;

			transform.rotation = Quaternion.Euler(euler);
		}
	}
}
