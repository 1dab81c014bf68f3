/*
 * Connects the menus to GameMechanism. It clamps and applies the chosen difficulty and starts
 * single or multiplayer sessions. It turns GameMechanism's events into score, statistics,
 * highscores and the rate-the-app prompt: a success adds to the score, SessionFinished saves and
 * reports the results, and Done shows the menu again. _playing, set in StartGame and cleared in
 * Done, keeps the Escape overlay off during play.
 */
using System.Collections;
using Assets.Lornetia.Scripts.Data;
using Assets.Lornetia.Scripts.Servieces;
using Assets.Lornetia.Scripts.Sound;
using Assets.Lornetia.Scripts.Visual.UI;
using Assets.Utilities.Attributes;
using Assets.Utilities.Types.Encoded;
using UnityEngine;

namespace Assets.Lornetia.Scripts.Logic
{
    public class GlobalControl : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs key counting finished games; a stored -1 switches the rating request off.
        /// </summary>
        private const string RateTheAppKey = "played_games_counter_for_app_rate";

        [SerializeField]
        private DifficultySetup[] _difficultySetups = null;

        [SerializeField] [Min(12)]
        private int _targetFrameRate = 30;

        [SerializeField]
        private bool _enableDebugLog = true;

        [SerializeField]
        private GameObject _leaveStayOverlay = null;

        [SerializeField]
        private GameObject _rateTheAppOverlay = null;

        private User _user;
        private GameMechanism _gameMechanism;
        /// <summary>
        /// Index into _difficultySetups, kept in range by the difficulty buttons and StartGame.
        /// </summary>
        private EncodedInt _selectedDifficultyIdx;
        private EncodedInt _score;
        private bool _multiplayer;
        private bool _playing;

        /// <summary>
        /// Write-only, so the stored score and the on-screen score always change together.
        /// </summary>
        private int Score
        {
            set
            {
                _score.Value = value;
                GameScreenManager.Instance.Score = value;
            }
        }

        /// <summary>
        /// Steps up one level, staying at the last setup, and previews that level's starting tempo
        /// in the music.
        /// </summary>
        public void IncreaseDifficulty()
        {
            _selectedDifficultyIdx.Value++;

            var maxDifficulty = _difficultySetups.Length - 1;
            if (_selectedDifficultyIdx.Value > maxDifficulty)
            {
                _selectedDifficultyIdx.Value = maxDifficulty;
            }

            GameScreenManager.Instance.DifficultyLevel = _selectedDifficultyIdx.Value;
            SoundManager.Instance.BeatSegmentDuration =
                _difficultySetups[_selectedDifficultyIdx.Value].InitialBeatSegmentDuration;
        }

        public void DecreaseDifficulty()
        {
            _selectedDifficultyIdx.Value--;
            if (_selectedDifficultyIdx.Value < 0)
            {
                _selectedDifficultyIdx.Value = 0;
            }

            GameScreenManager.Instance.DifficultyLevel = _selectedDifficultyIdx.Value;
            SoundManager.Instance.BeatSegmentDuration =
                _difficultySetups[_selectedDifficultyIdx.Value].InitialBeatSegmentDuration;
        }

        public void StartSinglePlayerSession()
        {
            StartGame(false);
        }

        public void StartMultiplePlayerSession()
        {
            StartGame(true);
        }

        public void QuitTheApp()
        {
            Application.Quit();
        }

        /// <summary>
        /// Marks the request as declined for good, since ShowRateTheAppOverlay returns early on any
        /// negative count.
        /// </summary>
        public void DeactivateRateTheAppRequest()
        {
            PlayerPrefs.SetInt(RateTheAppKey, -1);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Does nothing without setups; otherwise it clamps the index, resets the score and starts
        /// a session without cancelling a running one, keeping the screen awake while playing.
        /// </summary>
        private void StartGame(bool multiplayer)
        {
            if (_difficultySetups == null || _difficultySetups.Length == 0)
            {
                return;
            }

            if (_selectedDifficultyIdx.Value < 0)
            {
                Debug.LogWarning(
                    "Difficulty idx of " + _selectedDifficultyIdx + " was clamped to 0");
                _selectedDifficultyIdx.Value = 0;
            }
            else
            {
                var maxDifficulty = _difficultySetups.Length - 1;
                if (_selectedDifficultyIdx.Value > maxDifficulty)
                {
                    Debug.LogWarning(
                        "Difficulty idx of " + _selectedDifficultyIdx + " was clamped to " + maxDifficulty);
                    _selectedDifficultyIdx.Value = maxDifficulty;
                }
            }
            Score = 0;

            GameScreenManager.Instance.HideMenue();
            // _multiplayer is assigned inline so SessionFinished can later choose the right
            // highscore and session counter.
            _gameMechanism.StartSession(
                _difficultySetups[_selectedDifficultyIdx.Value], _multiplayer = multiplayer, false);

            _playing = true;
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
        }

        private void Awake()
        {
            // vSyncCount 0 lets targetFrameRate take effect; screen sleep stays at the system
            // setting until a game starts.
            Application.targetFrameRate = _targetFrameRate;
            QualitySettings.vSyncCount = 0;
            Screen.sleepTimeout = SleepTimeout.SystemSetting;

            // Keeps _user pointing at the active user whenever the user changes.
            UserManager.UserSwitched += this.UserManagerOnUserSwitched;
            _user = UserManager.ActiveUser;
            _gameMechanism = GetComponent<GameMechanism>();

            _gameMechanism.RightReaction += this.GameMechanismOnRightReaction;
            _gameMechanism.SessionFinished += this.GameMechanismOnSessionFinished;
            _gameMechanism.Done += this.GameMechanismOnDone;

            Debug.unityLogger.logEnabled = _enableDebugLog;
        }

        private void Start()
        {
            StartCoroutine(DelayedInit(1.5f));
        }

        private IEnumerator DelayedInit(float delay)
        {
            yield return new WaitForSeconds(delay);
            GameScreenManager.Instance.ShowMenue(false);
            SoundManager.Instance.FadeInMainTheme();
        }

        /// <summary>
        /// Escape toggles the leave/stay overlay only while in the menus.
        /// </summary>
        private void Update()
        {
            if (_playing)
            {
                return;
            }

            if (Input.GetKeyDown(KeyCode.Escape))
            {
                _leaveStayOverlay.SetActive(!_leaveStayOverlay.activeInHierarchy);
            }
        }

        private void OnDestroy()
        {
            UserManager.UserSwitched -= this.UserManagerOnUserSwitched;
        }

        private void UserManagerOnUserSwitched()
        {
            _user = UserManager.ActiveUser;
        }

        private void GameMechanismOnRightReaction(PlayersTask rightAction, float progress)
        {
            // Adds the reward as a percentage of phase time left, so a progress of 0.75 adds 75.
            this.Score = _score.Value + Mathf.FloorToInt(progress * 100);   // Score - calculating
            _user.Statistics.IncreaseSucceededTaskCounter(rightAction);     // Statistic saving
        }

        private void GameMechanismOnSessionFinished()
        {
            // Collective statistic data V
            // Highscores are kept per mode and difficulty: multiplayer adds 100, so multiplayer at
            // difficulty 2 uses 102 and single player uses 2.
            _user.UpdateHighscore(new EncodedInt((_multiplayer ? 100 : 0) + _selectedDifficultyIdx.Value), _score);
            if (_multiplayer)
            {
                _user.Statistics.NumberOfMultiplayerSessions++;
            }
            else
            {
                _user.Statistics.NumberOfSinglePlayerSessions++;
            }

            UserManager.SaveData();
            // Collective statistic data A

            GooglePlayServieces.Instance.Report();

            Screen.sleepTimeout = SleepTimeout.SystemSetting;
        }

        private void GameMechanismOnDone()
        {
            _playing = false;

            this.ShowRateTheAppOverlay();
            GameScreenManager.Instance.ShowMenue(true);
        }

        /// <summary>
        /// Counts finished games and shows the overlay on the 20th, 50th and 150th; any other count
        /// passes false and keeps it hidden, and a negative count stops counting.
        /// </summary>
        private void ShowRateTheAppOverlay()
        {
            if (!PlayerPrefs.HasKey(RateTheAppKey))
            {
                PlayerPrefs.SetInt(RateTheAppKey, 0);
            }

            var counter = PlayerPrefs.GetInt(RateTheAppKey);
            if (counter < 0)
            {
                return;
            }

            counter++;
            PlayerPrefs.SetInt(RateTheAppKey, counter);
            PlayerPrefs.Save();

            _rateTheAppOverlay.SetActive(counter == 20 || counter == 50 || counter == 150);
        }

        /// <summary>
        /// Builds a debug entry from the header and the user's string form.
        /// </summary>
        private void LogSavedUserData(string header)
        {
            var logString = ">>> " + header + "\r\n";
            logString += _user + "\r\n";

            Debug.Log(logString);
        }
    }
}
