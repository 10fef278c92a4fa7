/*
 * Holds three per-axis flags, which can be set directly, read from a JSON object, or taken from a
 * vector.
 */
using UnityEngine;

namespace StandaloneEditor
{
	public struct Bool3
	{
		public bool x;
		public bool y;
		public bool z;

		#region Constructors

		public Bool3( JSONObject json = null )
		{
			// A null argument is replaced by an empty JSONObject, so the Get calls below need no
			// null check.
			if( json == null )
			{
				json = new JSONObject();
			}

			x = json.Get( "x", true );
			y = json.Get( "y", true );
			z = json.Get( "z", true );
		}

		public Bool3( bool X, bool Y, bool Z )
		{
			x = X;
			y = Y;
			z = Z;
		}

		public Bool3( Vector3 vect )
		{
			// For example, (0, 2, 0) gives false, true, false.
			x = !Mathf.Approximately( vect.x, 0f );
			y = !Mathf.Approximately( vect.y, 0f );
			z = !Mathf.Approximately( vect.z, 0f );
		}

		#endregion
	}
}
