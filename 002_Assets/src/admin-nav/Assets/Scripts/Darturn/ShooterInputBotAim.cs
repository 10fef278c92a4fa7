using UnityEngine;

public partial class ShooterInputBot
{
	//	Picks the shot: a flat unit direction and a strength from 0 to 1 (AimAndShoot scales it by MaxShotForce).
	void Aim( out Vector3 aimDirection, out float aimStrength )
	{
		switch ( AimLogic )
		{
			case BotAimLogic.TargetShooter:
				Player rival = GameManager.Instance.GetRivalPlayer( GetComponent<Player>() );
				if ( rival != null && !rival.Hidden )
				{
					PlayerShot( out aimDirection, out aimStrength );
				}
				else
				{
					LargestLine( out aimDirection, out aimStrength );
				}
				break;

			case BotAimLogic.Random:
				aimDirection = Quaternion.AngleAxis( CRandomizer.rRandomInRange( 0, 360 ), Vector3.up ) * Vector3.forward;
				aimStrength = CRandomizer.rRandomInRange( 0.5f, 1.0f );
				break;

			default:
				LargestLine( out aimDirection, out aimStrength );
				break;
		}

		Debug.Log( "ShooterInputBot.Aim() --> " + AimLogic + " shot at " + aimDirection + ", strength " + aimStrength );
	}
}
