/*
 * Plain records for a game, its players and its bet state, each built from server JSON by a static
 * FromJSON. Game.FromJSON builds the players, sets each player's id from that player's "oid", and
 * reads the state from the game object itself.
 */
using System.Collections.Generic;

namespace Data
{
    /// <summary>
    /// A struct holding a List, so copies of a Game share one players list.
    /// </summary>
    public struct Game
    {
        public string id;
        public List<Player> players;
        public string status;
        public string whoTurn;
        public string name;
        public State state;

        public Player GetPlayer(string playerId)
        {
            foreach (Player player in players)
            {
                if (player.id == playerId)
                {   return player;  }
            }

            return null;
        }

        /// <summary>
        /// Returns the first player whose id differs, which in a two-player game is the other
        /// player; null if none differs.
        /// </summary>
        public Player GetOpponent(string myPlayerId)
        {
            foreach (Player player in players)
            {
                if (player.id != myPlayerId)
                {   return player;  }
            }

            return null;
        }

        public static Game FromJSON(JSONObject gameObj)
        {
            Game nthGame;
            nthGame = new Game();

            nthGame.players = new List<Player>();
            JSONObject playersObj = gameObj.GetField("players");
            foreach (var playerEntry in playersObj.list)
            {
                JSONObject playerObj = playerEntry;
                Player nthPlayer = Player.FromJSON(playerObj);
                nthPlayer.id = playerEntry.GetField("oid").str;
                nthGame.players.Add(nthPlayer);
            }

            // The game id is null when "oid" is absent; status, whoTurn and name are not read
            // here.
            nthGame.id = gameObj.HasField("oid")? gameObj.GetField("oid").str : null;
            nthGame.state = State.FromJSON(gameObj);

            return nthGame;
        }
    }

    public class Player
    {
        public string id;
        public string status;
        public string name;
        public string pict;
        public string shooterId;

        public Player () { }

        public static Player FromJSON(JSONObject playerObj)
        {
            Player nthPlayer = new Player();
            nthPlayer.name = playerObj.GetField("name").str;
            nthPlayer.status = playerObj.GetField("status").str;
            nthPlayer.pict = playerObj.GetField("pict").str;
            // Only shooter has a default ("basic"); id is left for the caller to set.
            nthPlayer.shooterId = playerObj.Get("shooter", "basic");
            return nthPlayer;
        }
    }

    public class State
    {
        public int bet;
        public int ante;
        public string pfName;

        public State() { }

        public static State FromJSON(JSONObject stateObj)
        {
            State nthState = new State();
            if (stateObj == null)
            {
                return nthState;
            }

            // The cast truncates toward zero, e.g. 12.7 becomes 12; ante is not read.
            nthState.bet = stateObj.HasField("bet") ? (int) stateObj.GetField("bet").n : 0;
            nthState.pfName = stateObj.HasField("playfieldId") ? stateObj.GetField("playfieldId").str : string.Empty;

            return nthState;
        }
    }
}
