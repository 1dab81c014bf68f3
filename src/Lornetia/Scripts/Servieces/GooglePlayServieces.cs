/*
 * Connects the game to Google Play Games through a single instance kept in a static field. At
 * start it signs in silently and, if that fails, interactively. After sign-in it switches the
 * UserManager's active user to the Play account, uploads changed high scores one leaderboard at a
 * time, and merges local statistics into a cloud saved game before checking achievements.
 * ShowLeaderboard and ShowAchievements sign in on demand, while Report only runs the uploads and
 * checks when already signed in.
 */
using Assets.Lornetia.Scripts.Data;
using Assets.Lornetia.Scripts.Logic;
using Assets.Utilities.Types.Encoded;
using GooglePlayGames;
using GooglePlayGames.BasicApi;
using GooglePlayGames.BasicApi.SavedGame;
using System;
using System.Collections;
using UnityEngine;

namespace Assets.Lornetia.Scripts.Servieces
{
    [DisallowMultipleComponent]
    public class GooglePlayServieces : MonoBehaviour
    {
        /// <summary>
        /// Leaderboard id paired with the score to report; the id is null for a level key that
        /// ToUploadData does not map.
        /// </summary>
        private struct GpgsIdScorePair
        {
            public readonly string GpgsId;
            public readonly EncodedInt Score;
            public GpgsIdScorePair(string gpgsId, EncodedInt score) { GpgsId = gpgsId; Score = score; }
        }
        /// <summary>
        /// Achievement thresholds held as EncodedInt values and compared in
        /// UpdateAchievements(GameStatistics); the Lornetia, Kwaaak and Kwaaaaaaak groups are score
        /// targets and the rest are task or session counts.
        /// </summary>
        private readonly EncodedInt _targetValueLornetia1000 = new EncodedInt(1000);
        private readonly EncodedInt _targetValueLornetia2000 = new EncodedInt(2000);
        private readonly EncodedInt _targetValueLornetia4000 = new EncodedInt(4000);
        private readonly EncodedInt _targetValueKwaaak750 = new EncodedInt(750);
        private readonly EncodedInt _targetValueKwaaak1500 = new EncodedInt(1500);
        private readonly EncodedInt _targetValueKwaaak3000 = new EncodedInt(3000);
        private readonly EncodedInt _targetValueKwaaaaaaak500 = new EncodedInt(500);
        private readonly EncodedInt _targetValueKwaaaaaaak1000 = new EncodedInt(1000);
        private readonly EncodedInt _targetValueKwaaaaaaak2000 = new EncodedInt(2000);
        private readonly EncodedInt _targetValueKwup = new EncodedInt(50);
        private readonly EncodedInt _targetValueKruch = new EncodedInt(100);
        private readonly EncodedInt _targetValueBraaaak = new EncodedInt(200);
        private readonly EncodedInt _targetValueKwaaawaaawaaa = new EncodedInt(400);
        private readonly EncodedInt _targetValuePhuuuu = new EncodedInt(800);
        private readonly EncodedInt _targetValueLornetia = new EncodedInt(100);
        private readonly EncodedInt _targetValueKwaakKwaak = new EncodedInt(200);
        /// <summary>
        /// Backing field of Instance; Awake sets it and OnDestroy clears it.
        /// </summary>
        private static GooglePlayServieces _googlePlayServieces = null;

        /// <summary>
        /// Starts with an empty handler, so it can be raised with no subscribers and no null check.
        /// It is raised after each successful sign-in made by this class.
        /// </summary>
        public event Action LoggedIn = () => { };

        public static bool IsLoggedIn { get { return PlayGamesPlatform.Instance.IsAuthenticated(); } }
        public static GooglePlayServieces Instance { get { return _googlePlayServieces; } }

        /// <summary>
        /// Opens the leaderboard screen, signing in first if needed. A failed sign-in does nothing
        /// further.
        /// </summary>
        public void ShowLeaderboard()
        {
            if (!PlayGamesPlatform.Instance.IsAuthenticated())
            {
                PlayGamesPlatform.Instance.Authenticate((succeeded, feedback) =>
                {
                    if (succeeded)
                    {
                        // The user is switched first, so the high scores uploaded next come from
                        // the signed-in account's profile.
                        SwitchUser();
                        UpdateHighscore();
                        PlayGamesPlatform.Instance.ShowLeaderboardUI();
                        LoggedIn();
                    }
                });
            }
            else
            {
                PlayGamesPlatform.Instance.ShowLeaderboardUI();
            }
        }

        /// <summary>
        /// Same flow as ShowLeaderboard, but after sign-in it refreshes achievements instead of
        /// high scores.
        /// </summary>
        public void ShowAchievements()
        {
            if (!PlayGamesPlatform.Instance.IsAuthenticated())
            {
                PlayGamesPlatform.Instance.Authenticate((succeeded, feedback) =>
                {
                    if (succeeded)
                    {
                        SwitchUser();
                        UpdateAchievements();
                        PlayGamesPlatform.Instance.ShowAchievementsUI();
                        LoggedIn();
                    }
                });
            }
            else
            {
                PlayGamesPlatform.Instance.ShowAchievementsUI();
            }
        }

        /// <summary>
        /// Uploads pending scores and re-checks achievements; it does nothing while signed out.
        /// </summary>
        public void Report()
        {
            if (!PlayGamesPlatform.Instance.IsAuthenticated())
            {
                return;
            }

            UpdateHighscore();
            UpdateAchievements();
        }

        private void Awake()
        {
            // Only the first instance survives; a later copy destroys its whole GameObject, so
            // nothing else should live on that object.
            if (_googlePlayServieces != null && _googlePlayServieces != this)
            {
                Destroy(gameObject);
                return;
            }
            _googlePlayServieces = this;
        }

        private void Start()
        {
            StartCoroutine(Authenticate());
        }

        private void OnDestroy()
        {
            // A duplicate destroyed in Awake must not clear the surviving instance, hence the
            // identity check.
            if (_googlePlayServieces == this)
            {
                _googlePlayServieces = null;
            }
        }

        /// <summary>
        /// Waits for the end of the first frame, then configures and activates Play Games with
        /// saved games enabled. The SavedGame calls in UpdateAchievements need that.
        /// </summary>
        private IEnumerator Authenticate()
        {
            yield return new WaitForEndOfFrame();
            var config = new PlayGamesClientConfiguration.Builder()
                .EnableSavedGames()
                .Build();
            PlayGamesPlatform.InitializeInstance(config);
            PlayGamesPlatform.DebugLogEnabled = true;
            PlayGamesPlatform.Activate();

            if (!PlayGamesPlatform.Instance.IsAuthenticated())
            {
                // Fallback sign-in through the interactive overload, used only when the silent
                // attempt below fails.
                Action tryWithPopup = () =>
                {
                    PlayGamesPlatform.Instance.Authenticate((succeeded, feedback) => { if (succeeded) Authenticated(); });
                };

                // Passing true asks for a silent sign-in; only its failure leads to the
                // interactive attempt.
                PlayGamesPlatform.Instance.Authenticate((succeeded, feedback) =>
                {
                    if (succeeded)
                    {
                        Authenticated();
                    }
                    else
                    {
                        tryWithPopup();
                    }
                }, true);
            }
        }

        /// <summary>
        /// Runs once sign-in succeeds. The order matters: switching the user first makes the score
        /// upload and the achievement checks read the signed-in account's profile.
        /// </summary>
        private void Authenticated()
        {
            SwitchUser();
            UpdateHighscore();
            UpdateAchievements();
            LoggedIn();
        }

        /// <summary>
        /// Makes the active UserManager user match the Play account, and does nothing when the ids
        /// already match. The previous user is captured before UseUser changes ActiveUser. It is
        /// passed to the new active user's Update only when it was the default user created on this
        /// device.
        /// </summary>
        private void SwitchUser()
        {
            var localUser = PlayGamesPlatform.Instance.localUser;
            var user = UserManager.ActiveUser;
            if (localUser.id != user.Id)
            {
                UserManager.UseUser(localUser.id, localUser.userName);
                if (user.CreatedOnThisDevice && user.Id == User.DefaultUserId)
                {
                    UserManager.ActiveUser.Update(user);
                }
            }
        }

        /// <summary>
        /// Does nothing unless the active user has changes. Changes are cleared before the upload
        /// starts, so a later call only sees levels changed after this one; retries for this batch
        /// are handled in CheckForNewHighscoreAndUpload.
        /// </summary>
        private void UpdateHighscore()
        {
            var user = UserManager.ActiveUser;
            if (!user.HasChanges) return;

            var data = user.GetChangedDifficultyLevels;
            user.ClearChanges();
            CheckForNewHighscoreAndUpload(ToUploadData(data));
        }

        /// <summary>
        /// Reports one pair per call and moves on from inside the success callback, so the scores
        /// go up in order. Example with three pairs: index 0 succeeds and index 1 is sent, and
        /// after index 2 the call with index 3 returns. Success drops retryCounter back to 0 for
        /// the next pair, and stops early if the player is signed out.
        /// </summary>
        private void CheckForNewHighscoreAndUpload(GpgsIdScorePair[] data, int nextIdx = 0, int retryCounter = 0)
        {
            if (!PlayGamesPlatform.Instance.IsAuthenticated()) return;
            if (data == null || nextIdx >= data.Length) return;

            var pair = data[nextIdx];

            PlayGamesPlatform.Instance.ReportScore(pair.Score.Value, pair.GpgsId, succeeded =>
            {
                if (succeeded)
                {
                    CheckForNewHighscoreAndUpload(data, nextIdx + 1);
                }
                else
                {
                    // Each failed pair is retried after 3 s with retryCounter 1 to 5, making six
                    // attempts in all; after that, this pair and the ones after it are left
                    // unsent.
                    if (_googlePlayServieces != null && PlayGamesPlatform.Instance.IsAuthenticated() && retryCounter < 5)
                    {
                        // The retry coroutine runs on the static instance, which is checked for
                        // null just above.
                        _googlePlayServieces.StartCoroutine(RetryToReportHighscore(data, nextIdx, retryCounter + 1));
                    }
                }
            });

        }

        private IEnumerator RetryToReportHighscore(GpgsIdScorePair[] data, int nextIdx, int retryCounter)
        {
            yield return new WaitForSeconds(3);
            CheckForNewHighscoreAndUpload(data, nextIdx, retryCounter);
        }
        
        /// <summary>
        /// Each inner array holds a level key at index 0 and its score at index 1. Keys 0, 1, 2,
        /// 100, 101 and 102 map to leaderboard ids; any other key gives a null id.
        /// </summary>
        private static GpgsIdScorePair[] ToUploadData(EncodedInt[][] difficultyLevels)
        {
            var result = new GpgsIdScorePair[difficultyLevels.Length];

            for (int i = 0; i < result.Length; i++)
            {
                string gpgsId = null;
                switch (difficultyLevels[i][0].Value)
                {
                    case 0: gpgsId = "YOUR_LEADERBOARD_ID_0"; break;
                    case 1: gpgsId = "YOUR_LEADERBOARD_ID_1"; break;
                    case 2: gpgsId = "YOUR_LEADERBOARD_ID_2"; break;
                    case 100: gpgsId = "YOUR_LEADERBOARD_ID_100"; break;
                    case 101: gpgsId = "YOUR_LEADERBOARD_ID_101"; break;
                    case 102: gpgsId = "YOUR_LEADERBOARD_ID_102"; break;
                    default: break;
                }
                result[i] = new GpgsIdScorePair(gpgsId, difficultyLevels[i][1]);
            }

            return result;
        }

        /// <summary>
        /// Opens the achievement statistics saved game, reading cache or network and keeping the
        /// original on conflict. OpenSavedGameCompletedCallback carries on from there.
        /// </summary>
        private void UpdateAchievements()
        {
            PlayGamesPlatform.Instance.SavedGame.OpenWithAutomaticConflictResolution("achievements.statiscits",
                DataSource.ReadCacheOrNetwork, ConflictResolutionStrategy.UseOriginal, OpenSavedGameCompletedCallback);
        }

        /// <summary>
        /// Reads the saved bytes into GameStatistics and lets it consume the user's local
        /// statistics. It then commits the packed result and checks achievements against it. A
        /// failed open, read or commit still runs the score-based checks by passing null.
        /// </summary>
        private void OpenSavedGameCompletedCallback(SavedGameRequestStatus savedGameRequestStatus, ISavedGameMetadata savedGameMetadata)
        {
            if (savedGameRequestStatus == SavedGameRequestStatus.Success)
            {
                PlayGamesPlatform.Instance.SavedGame.ReadBinaryData(savedGameMetadata,
                (status, bytes) =>
                {
                    if (status == SavedGameRequestStatus.Success)
                    {
                        var fromGooglePlay = new GameStatistics(bytes);
                        var user = UserManager.ActiveUser;
                        fromGooglePlay.Consume(user.Statistics);

                        var updatedMetadata = new SavedGameMetadataUpdate.Builder().Build();

                        PlayGamesPlatform.Instance.SavedGame.CommitUpdate(savedGameMetadata, updatedMetadata,
                            fromGooglePlay.Pack(), (requestStatus, metadata) =>
                            {
                                if (requestStatus == SavedGameRequestStatus.Success)
                                {
                                    // Local statistics are cleared and saved only after the commit
                                    // succeeds; on any failure they stay in place for the next
                                    // UpdateAchievements call.
                                    user.Statistics.Clear();
                                    UserManager.SaveData();
                                    UpdateAchievements(fromGooglePlay);
                                }
                                else
                                {
                                    UpdateAchievements(null);
                                }
                            });
                    }
                    else
                    {
                        UpdateAchievements(null);
                    }
                });
            }
            else
            {
                UpdateAchievements(null);
            }
        }

        /// <summary>
        /// Score achievements check both keys of one group through user.HasReached, for example 0
        /// or 100 against 1000 for the first one. Task and session achievements also need
        /// statistics. Each achievement is checked for IsUnlocked first, so unlocked ones are not
        /// sent again.
        /// </summary>
        private void UpdateAchievements(GameStatistics statistics)
        {
            var user = UserManager.ActiveUser;
            var googlePlay = PlayGamesPlatform.Instance;

            if (!googlePlay.GetAchievement("YOUR_ACHIEVEMENT_ID_LORNETIA").IsUnlocked)
            {
                if (user.HasReached(new EncodedInt(0), _targetValueLornetia1000)
                    || user.HasReached(new EncodedInt(100), _targetValueLornetia1000))
                {
                    googlePlay.UnlockAchievement("YOUR_ACHIEVEMENT_ID_LORNETIA");
                }
            }
            if (!googlePlay.GetAchievement("YOUR_ACHIEVEMENT_ID_KWAKKWAK").IsUnlocked)
            {
                if (user.HasReached(new EncodedInt(0), _targetValueLornetia2000)
                    || user.HasReached(new EncodedInt(100), _targetValueLornetia2000))
                {
                    googlePlay.UnlockAchievement("YOUR_ACHIEVEMENT_ID_KWAKKWAK");
                }
            }
            if (!googlePlay.GetAchievement("YOUR_ACHIEVEMENT_ID_KWAKKWAKKWAK").IsUnlocked)
            {
                if (user.HasReached(new EncodedInt(0), _targetValueLornetia4000)
                    || user.HasReached(new EncodedInt(100), _targetValueLornetia4000))
                {
                    googlePlay.UnlockAchievement("YOUR_ACHIEVEMENT_ID_KWAKKWAKKWAK");
                }
            }
            if (!googlePlay.GetAchievement("YOUR_ACHIEVEMENT_ID_KWAAAK").IsUnlocked)
            {
                if (user.HasReached(new EncodedInt(1), _targetValueKwaaak750)
                    || user.HasReached(new EncodedInt(101), _targetValueKwaaak750))
                {
                    googlePlay.UnlockAchievement("YOUR_ACHIEVEMENT_ID_KWAAAK");
                }
            }
            if (!googlePlay.GetAchievement("YOUR_ACHIEVEMENT_ID_KWAAAKKWAAK").IsUnlocked)
            {
                if (user.HasReached(new EncodedInt(1), _targetValueKwaaak1500)
                    || user.HasReached(new EncodedInt(101), _targetValueKwaaak1500))
                {
                    googlePlay.UnlockAchievement("YOUR_ACHIEVEMENT_ID_KWAAAKKWAAK");
                }
            }
            if (!googlePlay.GetAchievement("YOUR_ACHIEVEMENT_ID_KWAAAKKWAAKKWAAK").IsUnlocked)
            {
                if (user.HasReached(new EncodedInt(1), _targetValueKwaaak3000)
                    || user.HasReached(new EncodedInt(101), _targetValueKwaaak3000))
                {
                    googlePlay.UnlockAchievement("YOUR_ACHIEVEMENT_ID_KWAAAKKWAAKKWAAK");
                }
            }
            if (!googlePlay.GetAchievement("YOUR_ACHIEVEMENT_ID_KWAAAAAAK").IsUnlocked)
            {
                if (user.HasReached(new EncodedInt(2), _targetValueKwaaaaaaak500)
                    || user.HasReached(new EncodedInt(102), _targetValueKwaaaaaaak500))
                {
                    googlePlay.UnlockAchievement("YOUR_ACHIEVEMENT_ID_KWAAAAAAK");
                }
            }
            if (!googlePlay.GetAchievement("YOUR_ACHIEVEMENT_ID_KWAAAAAAKKWAAAAK").IsUnlocked)
            {
                if (user.HasReached(new EncodedInt(2), _targetValueKwaaaaaaak1000)
                    || user.HasReached(new EncodedInt(102), _targetValueKwaaaaaaak1000))
                {
                    googlePlay.UnlockAchievement("YOUR_ACHIEVEMENT_ID_KWAAAAAAKKWAAAAK");
                }
            }
            if (!googlePlay.GetAchievement("YOUR_ACHIEVEMENT_ID_KWAAAAAAKKWAAAAAAK").IsUnlocked)
            {
                if (user.HasReached(new EncodedInt(2), _targetValueKwaaaaaaak2000)
                    || user.HasReached(new EncodedInt(102), _targetValueKwaaaaaaak2000))
                {
                    googlePlay.UnlockAchievement("YOUR_ACHIEVEMENT_ID_KWAAAAAAKKWAAAAAAK");
                }
            }
            // Null after any saved-game failure, so the counter-based achievements wait for a
            // later successful merge.
            if (statistics != null)
            {
                if (!googlePlay.GetAchievement("YOUR_ACHIEVEMENT_ID_KWUP").IsUnlocked
                && statistics.SucceededTaskCounter(PlayersTask.SitUp) >= _targetValueKwup)
                {
                    googlePlay.UnlockAchievement("YOUR_ACHIEVEMENT_ID_KWUP");
                }
                if (!googlePlay.GetAchievement("YOUR_ACHIEVEMENT_ID_KRUCH").IsUnlocked
                    && statistics.SucceededTaskCounter(PlayersTask.LayDown) >= _targetValueKruch)
                {
                    googlePlay.UnlockAchievement("YOUR_ACHIEVEMENT_ID_KRUCH");
                }
                if (!googlePlay.GetAchievement("YOUR_ACHIEVEMENT_ID_BRAAAAK").IsUnlocked
                    && statistics.SucceededTaskCounter(PlayersTask.Touch) >= _targetValueBraaaak)
                {
                    googlePlay.UnlockAchievement("YOUR_ACHIEVEMENT_ID_BRAAAAK");
                }
                if (!googlePlay.GetAchievement("YOUR_ACHIEVEMENT_ID_KWAAAWAAAWAAA").IsUnlocked
                    && statistics.SucceededTaskCounter(PlayersTask.ShakeIt) >= _targetValueKwaaawaaawaaa)
                {
                    googlePlay.UnlockAchievement("YOUR_ACHIEVEMENT_ID_KWAAAWAAAWAAA");
                }
                if (!googlePlay.GetAchievement("YOUR_ACHIEVEMENT_ID_PHUUUU").IsUnlocked
                    && statistics.SucceededTaskCounter(PlayersTask.Blow) >= _targetValuePhuuuu)
                {
                    googlePlay.UnlockAchievement("YOUR_ACHIEVEMENT_ID_PHUUUU");
                }
                // Session counts come from the merged statistics, like the task counters above.
                if (!googlePlay.GetAchievement("YOUR_ACHIEVEMENT_ID_LORNETIA_ONCE").IsUnlocked
                    && statistics.NumberOfSinglePlayerSessions >= _targetValueLornetia)
                {
                    googlePlay.UnlockAchievement("YOUR_ACHIEVEMENT_ID_LORNETIA_ONCE");
                }
                if (!googlePlay.GetAchievement("YOUR_ACHIEVEMENT_ID_KWAAK_KWAAK").IsUnlocked
                    && statistics.NumberOfMultiplayerSessions >= _targetValueKwaakKwaak)
                {
                    googlePlay.UnlockAchievement("YOUR_ACHIEVEMENT_ID_KWAAK_KWAAK");
                }
            }
        }
    }
}
