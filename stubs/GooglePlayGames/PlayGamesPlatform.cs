// Stand-in for the sign-in, leaderboard, achievement and saved-game service (GooglePlayGames).
// Sign-in succeeds for the player named by the environment variable LORNETIA_PLAYER and is
// declined when it is unset or empty. Scores, achievements and saved games are kept in memory
// for the run; the service's screens are printed with UnityEngine.Debug.Log. Callbacks are
// called at once. Only the members that the game's scripts call are here.
using System;
using System.Collections.Generic;
using System.Text;
using GooglePlayGames.BasicApi;
using GooglePlayGames.BasicApi.SavedGame;

namespace GooglePlayGames
{
    public class PlayGamesLocalUser
    {
        internal PlayGamesLocalUser(string id, string userName)
        {
            this.id = id;
            this.userName = userName;
        }

        public string id { get; private set; }
        public string userName { get; private set; }
    }

    public class PlayGamesPlatform
    {
        public const string PlayerVariable = "LORNETIA_PLAYER";

        private static PlayGamesPlatform _instance;
        private readonly Dictionary<string, long> _bestScores = new Dictionary<string, long>();
        private readonly List<string> _unlockedAchievements = new List<string>();
        private readonly SavedGameClient _savedGame;
        private PlayGamesLocalUser _localUser = new PlayGamesLocalUser(string.Empty, string.Empty);
        private bool _authenticated;

        private PlayGamesPlatform()
        {
            _savedGame = new SavedGameClient(this);
        }

        public static PlayGamesPlatform Instance
        {
            get { return _instance ?? (_instance = new PlayGamesPlatform()); }
        }

        public static bool DebugLogEnabled { get; set; }

        public PlayGamesLocalUser localUser
        {
            get { return _localUser; }
        }

        public ISavedGameClient SavedGame
        {
            get { return _savedGame; }
        }

        // The stand-in needs no configuration and no activation: the instance is ready at once.
        public static void InitializeInstance(PlayGamesClientConfiguration configuration)
        {
        }

        public static void Activate()
        {
        }

        public bool IsAuthenticated()
        {
            return _authenticated;
        }

        /// <summary>
        /// The silent flag is ignored here; in the plugin it asks for sign-in without showing any
        /// sign-in screen.
        /// </summary>
        public void Authenticate(Action<bool, string> callback, bool silent = false)
        {
            if (!_authenticated)
            {
                var player = Environment.GetEnvironmentVariable(PlayerVariable);
                if (!string.IsNullOrEmpty(player))
                {
                    _localUser = new PlayGamesLocalUser(player, player);
                    _authenticated = true;
                }
            }

            var message = _authenticated ? string.Empty : "sign-in declined: " + PlayerVariable + " is not set";
            if (DebugLogEnabled)
            {
                UnityEngine.Debug.Log("[PlayGames] " + (_authenticated ? "signed in as " + _localUser.id : message));
            }
            if (callback != null)
            {
                callback(_authenticated, message);
            }
        }

        /// <summary>
        /// Only the highest score per board is kept, and only in memory. The plugin sends each
        /// score to the service, where the board's own settings decide which score counts as best.
        /// </summary>
        public void ReportScore(long score, string board, Action<bool> callback)
        {
            var succeeded = _authenticated && !string.IsNullOrEmpty(board);
            if (succeeded)
            {
                long best;
                if (!_bestScores.TryGetValue(board, out best) || score > best)
                {
                    _bestScores[board] = score;
                }
            }
            if (callback != null)
            {
                callback(succeeded);
            }
        }

        public Achievement GetAchievement(string id)
        {
            return new Achievement(id, _unlockedAchievements.Contains(id));
        }

        public void UnlockAchievement(string id)
        {
            if (_authenticated && !string.IsNullOrEmpty(id) && !_unlockedAchievements.Contains(id))
            {
                _unlockedAchievements.Add(id);
            }
        }

        public void ShowLeaderboardUI()
        {
            var text = new StringBuilder("[PlayGames] Leaderboards of " + _localUser.userName + ":");
            if (_bestScores.Count == 0)
            {
                text.Append("\n  (no scores)");
            }
            foreach (var pair in _bestScores)
            {
                text.Append("\n  " + pair.Key + ": " + pair.Value);
            }
            UnityEngine.Debug.Log(text.ToString());
        }

        public void ShowAchievementsUI()
        {
            var text = new StringBuilder("[PlayGames] Achievements of " + _localUser.userName + ":");
            if (_unlockedAchievements.Count == 0)
            {
                text.Append("\n  (none unlocked)");
            }
            foreach (var id in _unlockedAchievements)
            {
                text.Append("\n  " + id);
            }
            UnityEngine.Debug.Log(text.ToString());
        }
    }
}
