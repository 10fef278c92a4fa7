/*
 * Ends a multiplayer match and moves to the end-game screen. Enter hides the matchup labels,
 * switches the field to end-game UI, subscribes to the server's end reply and, if the game is not
 * already over, ends it locally and reports both players' ids, scores and knockouts.
 * HandleDarturnEndResponse arrives through that subscription or is called directly by
 * ActivePlayerTurnState; it decides whether the local player won, maps the server reason to
 * display and analytics reasons, logs analytics, stores the end-screen data and loads the EndGame
 * scene.
 */
using UnityEngine;
using System.Collections.Generic;

public sealed class MultiEndGameState : IFSMState<GameManager>
{
	private const string ENDGAME_PREFAB = "Prefabs/GUI/Popup/EndGame/EndBattlePopup";
	private const string STOLEN_PREFAB = "Prefabs/GUI/Popup/EndGame/StoleShooterPopup";

	public void Enter()
	{
		if (GameManager.LogStates)
		{
			Debug.Log("MultiEndGameState::vEnter()");
		}

		CPlayField.Instance.MatchupShooterLabelsWidget.cachedGameObject.SetActive(false);
		
		CPlayField.Instance.EndGameUI();

		SocketManager.DarturnEndResponseEvent += this.HandleDarturnEndResponse;

		// The GameOver check keeps EndGame and the end report from being sent twice when the game
		// was already ended, as ActivePlayerTurnState does before switching here.
		if (!GameManager.Instance.GameOver())
		{
			// Tell the server we've ended.
			GameManager.Instance.EndGame();

			DarturnNet.DarturnEnd(
				GameManager.Instance.GameID,
				GameManager.Instance.Game.players[0].id,
				GameManager.Instance.Scores[0],
				GameManager.Instance.KnockOuts[0],
				
				GameManager.Instance.Game.players[1].id,
				GameManager.Instance.Scores[1],
				GameManager.Instance.KnockOuts[1],
				false
			);
		}
	}

	public void Update()
	{
	}

	public void Exit(bool forced = false)
	{
		if (GameManager.LogStates)
		{
			Debug.Log("MultiEndGameState::vExit()");
		}

		SocketManager.DarturnEndResponseEvent -= this.HandleDarturnEndResponse;

		if (forced)
		{
			return;
		}
	}

	public void HandleDarturnEndResponse(string gameID, bool quit, string winner, string reason, int darbles, int xp)
	{
		if (gameID != GameManager.Instance.GameID)
		{
			Debug.LogError("darturn.end ignored. (Received:" + gameID + " | Expected:" + GameManager.Instance.GameID + ")");
			return;
		}

		// Unsubscribes at once, so a duplicate reply cannot load the scene a second time.
		SocketManager.DarturnEndResponseEvent -= this.HandleDarturnEndResponse;

		bool won = false;
		// won stays false when no player id matches winner, so an unknown or empty winner counts
		// as a loss.
		for (int i = 0; i < GameManager.Instance.Game.players.Count; ++i)
		{
			if (GameManager.Instance.Game.players[i].id == winner)
			{
				won = i == GameManager.Instance.LocalPlayer;
				break;
			}
		}

		// Index of the other player: with two knockout slots, local 0 gives 1 and local 1 gives 0.
		int remote = (GameManager.Instance.LocalPlayer + 1) % GameManager.Instance.KnockOuts.Length;
		// A missing tier means no stealing.
		TierData stealTier = TierData.GetLevelFromID(DataStore.Get<string>("tier", string.Empty));
		bool stealing = stealTier != null && stealTier.Stealing;

		string analyticsreason = "darble";

		if (won)
		{
			switch (reason)
			{
			case "darble":
				reason = "darbleWin";
				break;
			case "knockout":
				reason = "knockoutWin";
				analyticsreason = "life";
				break;
			// A win by surrender or an unknown reason still shows as a knockout win when the
			// opponent has two or more knockouts; for example KnockOuts[remote] of 2 gives
			// knockoutWin with analytics reason life.
			case "surrender":
			default:
				if (GameManager.Instance.KnockOuts[remote] >= 2)
				{
					reason = "knockoutWin";
					analyticsreason = "life";
				}
				else
				{
					reason = "Surrender";
					analyticsreason = "quit";
				}
				break;
			}
		}
		else
		{
			switch (reason)
			{
			case "darble":
				reason = "darbleLose";
				break;
			case "knockout":
				reason = "knockoutLose";
				analyticsreason = "life";
				break;
			// Any unrecognised losing reason is reported as a surrender.
			case "surrender":
			default:
				reason = "Surrender";
				analyticsreason = "quit";
				break;
			}
		}

		// Only knockout outcomes record a shooter: the remote one when the local player won, the
		// local one when they lost.
		string shootertaken = string.Empty;
		if (reason == "knockoutWin")
		{
			shootertaken = GameManager.Instance.GetRemotePlayer().m_Shooter.ItemId;
		}
		else if (reason == "knockoutLose")
		{
			shootertaken = GameManager.Instance.GetLocalPlayer().m_Shooter.ItemId;
		}

		// 1 ^ LocalPlayer flips 0 and 1 to pick the opponent's index.
		CrittercismManager.LeaveBreadcrumb("GameEnd for: " + GameManager.Instance.GameID + "\nWinner: " + (won? GameManager.Instance.Game.players[GameManager.Instance.LocalPlayer].id : GameManager.Instance.Game.players[1 ^ GameManager.Instance.LocalPlayer].id) + "\nReason: " + reason);

		Callback showEndGame = delegate()
		{
			TierData tier = TierData.GetLevelFromID(DataStore.Get<string>("tier", string.Empty));
			// Premium is chosen when the tier's reward table has a premium entry, otherwise
			// cyvavel; the choice also picks the gain event name below.
			RewardType rType = RewardType.cyvavel;
			if (tier != null && tier.Reward.ContainsKey(RewardType.premium))
			{
				rType = RewardType.premium;
			}

			if (won)
			{
				string evt = rType == RewardType.premium ? "CUBE.GAIN" : "DARBLE.GAIN";
				
				AnalyticsManager.LogEvent(evt, new Dictionary<string,object>()
                {   
                    { "gain", darbles }, 
                    { "type", "BATTLE.RESULT" }                                  
                });
			}

			AnalyticsManager.LogEvent("BATTLE.RESULT", new Dictionary<string,object>()
            {   
                { "endCondition", analyticsreason },
                { "turnCount", CPlayField.Instance.TurnCount },
                { "superCount", CPlayField.Instance.SuperCount },
                { "wasShooterTaken", shootertaken },
                { "rewardType", (int)rType == 0 ? "darble" : "premium"},
                { "rewardAmount", tier.Reward[rType]},
                { "result", won ? "win"  : "loss"}
            }
            );

			EndBattleWindow.EndBattleInit init = new EndBattleWindow.EndBattleInit(
				ShooterData.GetShooterFromID(GameManager.Instance.Game.players[GameManager.Instance.LocalPlayer].shooterId),
				User.Me.EquippedShooter,
				ShooterData.GetShooterFromID(GameManager.Instance.Game.players[1 ^ GameManager.Instance.LocalPlayer].shooterId),
				xp,
				darbles,
				won,
				reason,
				stealing,
				new Texture[] { GameManager.Instance.Player1Img, GameManager.Instance.Player2Img },
				GameManager.Instance.LocalPlayer,
				GameManager.Instance.KnockOuts,
				GameManager.Instance.ScoredSkillShots.ToArray()
			);

			// Stored under endBattleInit before the EndGame scene load is requested.
			DataStore.Add("endBattleInit", init);

			Singleton<LevelTransitionManager>.Instance.LoadScene("EndGame", true);

		};

		showEndGame();
	}
}
