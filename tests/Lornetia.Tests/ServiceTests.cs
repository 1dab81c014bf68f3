// The game's data and services: highscores and statistics, sign-in, ad removal, custom ads, error
// reports, localised texts. Helpers shared with UtilityTests are at the end.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Assets.Lornetia.Scripts.Data;
using Assets.Lornetia.Scripts.Logic;
using Assets.Lornetia.Scripts.Servieces;
using Assets.Utilities.Data;
using Assets.Utilities.Localisation;
using Assets.Utilities.Types.Encoded;
using Example;
using GooglePlayGames;
using GooglePlayGames.BasicApi;
using GooglePlayGames.BasicApi.SavedGame;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.UI;
using Xunit;
using static Lornetia.Tests.Helpers;

namespace Lornetia.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Wait is the text the ad-removing message shows while a key check is running. Player and
        /// Server are the names of the environment variables that choose the signed-in player and
        /// the address that requests are redirected to.
        /// </summary>
        private const string Wait = "PLEASE WAIT..", Player = PlayGamesPlatform.PlayerVariable, Server = WWW.ServerVariable;

        /// <summary>Game's static constructor sets the data folder and server address before anything reads them.</summary>
        public ServiceTests() => Game.Fresh(false);

        // 5 Highscores and statistics

        [Fact]
        public void SavedHighscoresAndStatisticsAreEncryptedAndLoadBackWhenTheUserSwitches()
        {
            // saved holds the bytes the last DataSaved event handed out. switched counts
            // UserSwitched events: of the two UseUser calls below, only the one that loads another
            // id's file is expected to raise it, so the count must end at 1.
            byte[] saved = null;
            var switched = 0;
            Action<byte[]> onSaved = bytes => saved = bytes;
            Action onSwitched = () => switched++;
            // These are static events, so both handlers come off again in finally; otherwise later
            // tests would keep writing into these locals.
            UserManager.DataSaved += onSaved;
            UserManager.UserSwitched += onSwitched;
            try
            {
                var user = FreshUser();
                // Two levels get scores, and statistics get one touch success and three
                // multiplayer sessions, so every kind of saved data has something to carry over.
                user.UpdateHighscore(E(2), E(420));
                user.UpdateHighscore(E(101), E(77));
                user.Statistics.IncreaseSucceededTaskCounter(PlayersTask.Touch);
                user.Statistics.NumberOfMultiplayerSessions = E(3);
                UserManager.SaveData();
                // The event gives exactly the bytes that went to disk, and the packed field's name
                // does not appear in them as text, so the file is not plain JSON.
                Assert.Equal(saved, File.ReadAllBytes(StaticData.UserDataFilePath));
                Assert.DoesNotContain("_highscoresPacked", Encoding.Default.GetString(saved));
                // Copying the file under a second id gives UseUser a stored file to load for that
                // id.
                File.Copy(StaticData.UserDataFilePath, UserFile("carol"), true);
                // Switching to the id that is already active keeps the same User object and must
                // not count as a switch.
                UserManager.UseUser(User.DefaultUserId);
                Assert.Same(user, UserManager.ActiveUser);

                // The active data is wiped first, so the scores and statistics checked below can
                // only come from the copied file.
                FreshUser();
                UserManager.UseUser("carol", "Carol");
                var carol = UserManager.ActiveUser;
                Assert.Equal(("carol", "Carol", 1), (carol.Id, carol.Name, switched));
                Assert.True(carol.GetHighscore(E(2), out var two) && two == 420 && carol.GetHighscore(E(101), out var hundredOne) && hundredOne == 77);
                // Both levels loaded from the file still count as changed, since they were never
                // cleared before the save.
                Assert.Equal(2, carol.GetChangedDifficultyLevels.Length);
                Assert.Equal((1, 3), (carol.Statistics.SucceededTaskCounter(PlayersTask.Touch).Value, carol.Statistics.NumberOfMultiplayerSessions.Value));
                // After the switch, the default id's data file no longer exists.
                Assert.False(File.Exists(StaticData.UserDataFilePath));
            }
            finally
            {
                UserManager.DataSaved -= onSaved;
                UserManager.UserSwitched -= onSwitched;
                // Resetting to a fresh default user and deleting the copied file leave the next
                // test a first launch with no data.
                FreshUser();
                File.Delete(UserFile("carol"));
            }
        }

        [Fact]
        public void AHighscoreCountsOnlyWhenHigherAndALevelIsPendingOnceUntilCleared()
        {
            // The three bytes given to User.New are its version. All zeros here; the merge test
            // uses another value to show that data of a different version is ignored.
            var user = User.New(new byte[3]);
            // An unknown level returns false with a score of 0.
            Assert.False(user.GetHighscore(E(0), out var none) || none != 0);
            Assert.True(user.UpdateHighscore(E(0), E(100)));
            // An equal score (100) and a lower one (50) both return false, so the best stays 100.
            Assert.False(user.UpdateHighscore(E(0), E(100)) || user.UpdateHighscore(E(0), E(50)));
            Assert.True(user.UpdateHighscore(E(0), E(150)) && user.UpdateHighscore(E(1), E(10)));
            // There is one pending entry per level, holding [level, score], in the order the
            // levels were first changed. Level 0 was raised twice but appears once, with its
            // latest score of 150.
            Assert.Equal(new[] { (0, 150), (1, 10) }, user.GetChangedDifficultyLevels.Select(change => (change[0].Value, change[1].Value)));
            Assert.True(user.GetHighscore(E(0), out var best) && best == 150 && user.HasReached(E(0), E(150)));
            // HasReached is false for one point above the best, and false for a level without a
            // score even when asked about 0.
            Assert.False(user.HasReached(E(0), E(151)) || user.HasReached(E(5), E(0)));
            // ClearChanges empties the pending list. A higher score afterwards makes exactly one
            // level pending again.
            user.ClearChanges();
            Assert.False(user.HasChanges);
            Assert.True(user.UpdateHighscore(E(0), E(200)));
            Assert.Single(user.GetChangedDifficultyLevels);
        }

        [Fact]
        public void MergeKeepsTheNewerUserUpdateTakesHigherScoresOfTheSameVersionAndResetKeepsTheId()
        {
            try
            {
                var user = FreshUser();
                user.UpdateHighscore(E(0), E(10));
                UserManager.SaveData();
                var older = File.ReadAllBytes(StaticData.UserDataFilePath);
                // The pauses keep the saved snapshot and the later states apart in time, so it is
                // clear which side of a merge is older.
                Thread.Sleep(5);
                user.UpdateHighscore(E(0), E(20));
                // Merging the older snapshot, null or an empty array leaves the same active User
                // object in place.
                UserManager.Merge(older);
                UserManager.Merge(null);
                UserManager.Merge(new byte[0]);
                Assert.Same(user, UserManager.ActiveUser);
                Thread.Sleep(5);
                var newer = User.New(new byte[3]);
                newer.UpdateHighscore(E(0), E(5));
                // A user built later replaces the active one through Merge even though its score
                // of 5 is lower than 20. The bytes are encrypted JSON, like the saved file.
                UserManager.Merge(Cryption.Encrypt(Encoding.Default.GetBytes(newer.ToJson())));
                Assert.True(UserManager.ActiveUser.GetHighscore(E(0), out var merged) && merged == 5);

                // From here the test works on the earlier User object, which still holds 20 on
                // level 0, with 300 added on level 1 and its changes cleared.
                user.UpdateHighscore(E(1), E(300));
                user.ClearChanges();
                var other = User.New(new byte[3]);
                other.UpdateHighscore(E(0), E(30));
                other.UpdateHighscore(E(1), E(50));
                other.Statistics.NumberOfSinglePlayerSessions = E(2);
                // Update takes the higher score per level: level 0 goes from 20 to 30, and level 1
                // keeps 300 over 50. The statistics come from the other user, and only level 0
                // becomes pending, with 30.
                user.Update(other);
                Assert.True(user.GetHighscore(E(0), out var zero) && zero == 30 && user.GetHighscore(E(1), out var one) && one == 300);
                Assert.True(user.HasChanges && user.Statistics.NumberOfSinglePlayerSessions == 2);
                Assert.Equal(30, user.GetChangedDifficultyLevels.Single()[1].Value);
                var otherVersion = User.New(new byte[] { 0, 1, 0 });
                otherVersion.UpdateHighscore(E(0), E(999));
                otherVersion.Statistics.NumberOfSinglePlayerSessions = E(5);
                // With a different version (0, 1, 0), Update takes nothing: neither the score of
                // 999 nor the five sessions.
                user.Update(otherVersion);
                Assert.True(user.GetHighscore(E(0), out zero) && zero == 30 && user.Statistics.NumberOfSinglePlayerSessions == 2);

                UserManager.ActiveUser.Id = "dora";
                // Reset clears the scores but keeps the id that was set just before.
                UserManager.Reset();
                Assert.Equal("dora", UserManager.ActiveUser.Id);
                Assert.False(UserManager.ActiveUser.GetHighscore(E(0), out _));
            }
            finally
            {
                FreshUser();
            }
        }

        [Fact]
        public void StatisticsCountNoMoveAsMinusOneAndIgnoreBrokenData()
        {
            // Null bytes give empty statistics, and every task starts at 0.
            var statistics = new GameStatistics(null);
            // Blow is a real move and counts up to 1. None and Pass are asked for too, and after a
            // pack and unpack both read -1, while SitUp, never counted, stays 0.
            foreach (var task in new[] { PlayersTask.Blow, PlayersTask.None, PlayersTask.Pass })
            {
                statistics.IncreaseSucceededTaskCounter(task);
            }
            var copy = new GameStatistics(statistics.Pack());
            Assert.Equal((1, 0, -1, -1), (copy.SucceededTaskCounter(PlayersTask.Blow).Value, copy.SucceededTaskCounter(PlayersTask.SitUp).Value,
                copy.SucceededTaskCounter(PlayersTask.None).Value, copy.SucceededTaskCounter(PlayersTask.Pass).Value));
            // Three bytes that are not packed statistics give zeros instead of an exception.
            var broken = new GameStatistics(new byte[] { 1, 2, 3 });
            Assert.Equal((0, 0), (broken.SucceededTaskCounter(PlayersTask.Touch).Value, broken.NumberOfSinglePlayerSessions.Value));
        }

        // 9 Google Play

        [Fact]
        public void GooglePlaySignsInAtStartSwitchesTheUserAndReportsScoresAchievementsAndStatistics()
        {
            // The platform starts signed out, and the variable chooses the player that signs in
            // when the scene starts.
            ResetPlayGames();
            Environment.SetEnvironmentVariable(Player, "gp_anna");
            using var log = new LogCapture();
            try
            {
                // A score of 1600 on level 1 is saved for the default user before the scene
                // exists. After sign-in the active id is the player's and the default file is
                // gone, so that data has moved to the player.
                FreshUser().UpdateHighscore(E(1), E(1600));
                UserManager.SaveData();
                var scene = Game.Fresh();
                scene.Wait(0.2f);
                var platform = PlayGamesPlatform.Instance;
                Assert.Equal("gp_anna", UserManager.ActiveUser.Id);
                Assert.False(File.Exists(StaticData.UserDataFilePath));
                // At start the first achievement listed is unlocked and the second one is not.
                Assert.True(platform.GetAchievement("YOUR_ACHIEVEMENT_ID_KWAAAKKWAAK").IsUnlocked);
                Assert.False(platform.GetAchievement("YOUR_ACHIEVEMENT_ID_KWAAAKKWAAKKWAAK").IsUnlocked);

                // After a two-second wait, one session is started and lost with a wrong answer.
                // That is the single-player session expected in the saved statistics below.
                scene.Wait(2f);
                scene.Control.StartSinglePlayerSession();
                Game.AnswerWrong(scene, Game.WaitForCall(scene));
                var services = Get<GooglePlayServieces>(scene);
                services.ShowLeaderboard();
                services.ShowAchievements();
                // The leaderboard shows the carried-over 1600 for level 1 and 0 for level 0, where
                // the lost session scored nothing.
                Assert.Contains(log.Lines, line => line.Contains("YOUR_LEADERBOARD_ID_1: 1600") && line.Contains("YOUR_LEADERBOARD_ID_0: 0"));
                Assert.Contains(log.Lines, line => line.Contains("Achievements of gp_anna") && line.Contains("YOUR_ACHIEVEMENT_ID_KWAAAKKWAAK"));
                services.Report(); // statistics already reported are not reported again
                GameStatistics reported = null;
                platform.SavedGame.OpenWithAutomaticConflictResolution("achievements.statiscits", DataSource.ReadCacheOrNetwork,
                    ConflictResolutionStrategy.UseOriginal, (_, game) => platform.SavedGame.ReadBinaryData(game, (_, bytes) => reported = new GameStatistics(bytes)));
                Assert.Equal(1, reported.NumberOfSinglePlayerSessions.Value);
                // The signed-in player's data file exists after the session.
                Assert.True(File.Exists(UserFile("gp_anna")));
            }
            finally
            {
                // EndPlayGames clears the player variable, unloads the scene, signs the platform
                // out, resets the user and deletes the player's file.
                EndPlayGames("gp_anna");
            }
        }

        [Fact]
        public void WithoutAPlayerSignInIsDeclinedAndNothingIsReportedUntilAButtonSignsIn()
        {
            ResetPlayGames();
            // Without a player, sign-in at start is declined.
            Environment.SetEnvironmentVariable(Player, null);
            using var log = new LogCapture();
            try
            {
                var user = FreshUser();
                user.UpdateHighscore(E(2), E(600));
                var scene = Game.Fresh();
                scene.Wait(0.2f);
                var services = Get<GooglePlayServieces>(scene);
                var platform = PlayGamesPlatform.Instance;
                // Reporting and showing the leaderboard do nothing while signed out. The user
                // keeps its pending change, and the platform's own leaderboard UI logs "(no
                // scores)".
                services.Report();
                services.ShowLeaderboard();
                platform.ShowLeaderboardUI();
                Assert.False(platform.IsAuthenticated() || platform.GetAchievement("YOUR_ACHIEVEMENT_ID_KWAAAAAAK").IsUnlocked);
                Assert.Equal((User.DefaultUserId, true), (UserManager.ActiveUser.Id, user.HasChanges));
                Assert.Contains(log.Lines, line => line.Contains("(no scores)"));

                // Once a player is available, ShowLeaderboard signs in on demand, switches to that
                // player's user and reports the pending 600 on level 2.
                Environment.SetEnvironmentVariable(Player, "gp_ben");
                services.ShowLeaderboard();
                Assert.Equal("gp_ben", UserManager.ActiveUser.Id);
                Assert.Contains(log.Lines, line => line.Contains("Leaderboards of gp_ben") && line.Contains("YOUR_LEADERBOARD_ID_2: 600"));
            }
            finally
            {
                EndPlayGames("gp_ben");
            }
        }

        // 10 Remove ads by purchase

        [Fact]
        public void RemoveAdsEndsUnpaidAndAPurchasedProductRemovesTheAds()
        {
            FreshUser();
            var scene = Game.Fresh();
            var iap = Get<IapServieces>(scene);
            var removed = 0;
            iap.AdsRemoved += () => removed++;
            // After one frame the ads are active. RemoveAds on its own leaves them active and
            // raises no event, so only a paid product below removes them.
            scene.Wait(0.1f);
            iap.RemoveAds();
            Assert.Equal((IapServieces.AdsStates.Active, 0), (iap.AdsState, removed));
            Assert.Equal(PurchaseProcessingResult.Complete, iap.ProcessPurchase(Purchase("remove_ads", true)));
            Assert.Equal((IapServieces.AdsStates.Removed, 1), (iap.AdsState, removed));
            // A fresh user again, so the removed state does not reach later tests.
            FreshUser();
        }

        [Fact]
        public void AdsArePendingUntilTheStoreAnswersOnlyAPaidRemovalCountsAndTheStateIsKept()
        {
            try
            {
                FreshUser();
                var scene = Game.Fresh();
                var iap = Get<IapServieces>(scene);
                var removed = 0;
                iap.AdsRemoved += () => removed++;
                // Before the first frame, the state is Pending.
                Assert.Equal(IapServieces.AdsStates.Pending, iap.AdsState);
                scene.Wait(0.1f);
                // An unpaid remove_ads, a paid product with another id and a purchase without a
                // product all stay Pending, leave the ads active and raise no event.
                foreach (var purchase in new[] { Purchase("remove_ads", false), Purchase("gold", true), new PurchaseEventArgs(null) })
                {
                    Assert.Equal(PurchaseProcessingResult.Pending, iap.ProcessPurchase(purchase));
                }
                Assert.Equal((IapServieces.AdsStates.Active, 0), (iap.AdsState, removed));
                iap.ProcessPurchase(Purchase("remove_ads", true));
                // The state stored in the encrypted file matches the active user's state after a
                // paid removal, and it is not 0.
                var stored = User.FromJson(Encoding.Default.GetString(Cryption.Decrypt(File.ReadAllBytes(StaticData.UserDataFilePath))));
                Assert.True(stored.AdsState == UserManager.ActiveUser.AdsState && stored.AdsState != 0);
                // Switching to a user with no file raises AdsRemoved a second time, so the removed
                // state is kept across the switch.
                UserManager.UseUser("ads_free");
                Assert.Equal(2, removed);
                // With ads removed, five quick taps no longer open the overlay.
                Tap(scene, 5);
                Assert.False(scene.Find("Ad-removing overlay").activeSelf);
            }
            finally
            {
                FreshUser();
            }
        }

        // 11 Remove ads by key

        [Fact]
        public void FiveQuickTapsOpenTheKeyboardAndTheServerRefusesTheKey()
        {
            // The real server program stands in for the key server here, and it refuses this key.
            Environment.SetEnvironmentVariable(Server, Replacement.Value.Url);
            try
            {
                FreshUser();
                var scene = Game.Fresh();
                var message = Label(scene, "Ad-removing message");
                var close = scene.Find("Ad-removing close button");
                // Four taps 0.1 s apart do not open the overlay; the fifth does, showing the
                // prompt with the close button hidden.
                Tap(scene, 4);
                Assert.False(scene.Find("Ad-removing overlay").activeSelf);
                Tap(scene, 1);
                Assert.True(scene.Find("Ad-removing overlay").activeSelf);
                Assert.Equal(("PLEASE ENTER THE KEY", false), (message.text, close.activeSelf));
                TouchScreenKeyboard.Opened.text = "ab12c";
                TouchScreenKeyboard.Opened.status = TouchScreenKeyboard.Status.Done;
                // One frame after the key is entered, the message shows the wait text while the
                // request is still running.
                scene.Wait(1 / 30f);
                Assert.Equal(Wait, message.text);
                Assert.True(Until(scene, () => message.text != Wait));
                // The server's refusal reads "INVALID KEY" without the "!" of a key rejected on
                // the device, and the close button appears.
                Assert.Equal(("INVALID KEY", true), (message.text, close.activeSelf));
            }
            finally
            {
                // The address goes back to the port where nothing listens, for the tests that
                // follow.
                Environment.SetEnvironmentVariable(Server, NoServer);
            }
        }

        [Fact]
        public void TheKeyboardNeedsFiveQuickTapsAWellFormedKeyAndSupportOnTheDevice()
        {
            FreshUser();
            var scene = Game.Fresh();
            var message = Label(scene, "Ad-removing message");
            // Six taps one second apart never add up to five quick ones, so the overlay stays
            // closed.
            for (var i = 0; i < 6; i++)
            {
                Get<AdRemovingServiece>(scene).Touched();
                scene.Wait(1f);
            }
            Assert.False(scene.Find("Ad-removing overlay").activeSelf);
            // Keys of four or six characters, or with a hyphen or a space, and the empty key are
            // all rejected on the device with "INVALID KEY!". A five-character key of letters,
            // digits and "_" passes this check, as the other tests show.
            foreach (var key in new[] { "abcd", "abcdef", "ab-cd", "ab cd", "" })
            {
                Assert.Equal("INVALID KEY!", EnterKey(scene, key));
            }
            // A null key cancels the keyboard, and the close button is shown afterwards.
            Assert.Equal("PROCESS CANCELED", EnterKey(scene, null));
            Assert.True(scene.Find("Ad-removing close button").activeSelf);

            // Without keyboard support, five taps give the not-available message.
            TouchScreenKeyboard.SetSupported(false);
            scene.Wait(1f);
            Tap(scene, 5);
            Assert.Equal("THIS FEATURE IS NOT AVAILABLE", message.text);
            TouchScreenKeyboard.SetSupported(true);
            message.text = "";
            // A second burst of five taps right after, without the one-second pause EnterKey
            // takes, leaves the message as it was set.
            Tap(scene, 5);
            Assert.Equal("", message.text);
        }

        [Fact]
        public void TheKeyServersAnswerPicksTheMessageAndTheDevicesIdRemovesTheAds()
        {
            using var server = new AnsweringServer();
            Environment.SetEnvironmentVariable(Server, server.Url);
            try
            {
                FreshUser();
                var scene = Game.Fresh();
                // Each row gives the server's status and body and the expected message. With
                // status 200 the body chooses the message: "502" means taken, "500" a server
                // error, other text not available, and an empty body something went wrong. A 503
                // with an empty body shows the status line, while a 500 whose body is "502" still
                // reads as taken.
                foreach (var (status, answer, expected) in new[]
                {
                    (200, "502", "KEY ALREADY TAKEN"), (200, "500", "SERVER ERROR"), (200, "ABCD", "SERVICE IS CURRENTLY NOT AVAILABLE"),
                    (200, "", "SOMETHING WENT WRONG\r\nPLEASE TRY AGAIN"), (503, "", "503 Service Unavailable"), (500, "502", "KEY ALREADY TAKEN")
                })
                {
                    (server.Status, server.Answer) = (status, answer);
                    Assert.Equal(expected, EnterKey(scene, "ab_1c"));
                }
                (server.Status, server.Answer) = (200, BaseNumEncoding.FastEncoding(Encoding.ASCII.GetBytes(SystemInfo.deviceUniqueIdentifier)));
                Assert.Equal("SUCCEEDED! HAVE FUN! :)", EnterKey(scene, "ab12c"));
                Assert.Equal(IapServieces.AdsStates.Removed, Get<IapServieces>(scene).AdsState);
                // 17 requests reach the key path: four rows with status 200 once each, the 503 and
                // the 500 rows six times each, and the success once.
                Assert.Equal(4 + 6 + 6 + 1, server.KeyChecks); // a failed request is tried 6 times
            }
            finally
            {
                Environment.SetEnvironmentVariable(Server, NoServer);
                FreshUser();
            }
        }

        // 12 Custom ads

        [Fact]
        public void CustomAdShowsAndRemovesBannerAndInterstitialAndCallsDoneOnce()
        {
            var scene = Game.Fresh();
            var ad = Get<CustomAd>(scene);
            var banner = scene.Find("Banner");
            var interstitial = scene.Find("Interstitial");
            // Both containers start inactive.
            Assert.False(banner.activeSelf || interstitial.activeSelf);
            ad.ShowBanner();
            var shown = banner.activeSelf;
            ad.RemoveBanner();
            Assert.Equal((true, false), (shown, banner.activeSelf));
            var done = 0;
            ad.ShowInterstitial(() => done++);
            Assert.Equal((true, 0), (interstitial.activeSelf, done));
            // Removing the interstitial a second time does not call done again.
            ad.RemoveInterstitial();
            ad.RemoveInterstitial();
            Assert.Equal((false, 1), (interstitial.activeSelf, done));
            using var log = new LogCapture();
            // Without containers, ShowInterstitial calls done at once and logs nothing.
            new GameObject("Ad without containers").AddComponent<CustomAd>().ShowInterstitial(() => done++);
            Assert.Equal((2, 0), (done, log.Lines.Count));
        }

        // 13 Error reports

        [Fact]
        public void ALoggedErrorReachesTheErrorServer()
        {
            // The report is sent to the shared server program, which writes each report it
            // receives into the file.
            var (url, file) = Replacement.Value;
            Environment.SetEnvironmentVariable(Server, url);
            try
            {
                var scene = Game.Fresh();
                var mark = "boom " + Guid.NewGuid();
                UnityEngine.Debug.LogError(mark);
                Assert.True(Until(scene, () => Reports(file).Any(report => report.Text.Contains(mark))));
                var (id, text) = Reports(file).First(report => report.Text.Contains(mark));
                // A report's id is "Error__" followed by the device id, and its text starts with
                // the device model and CRLF.
                Assert.Equal("Error__" + SystemInfo.deviceUniqueIdentifier, id);
                Assert.StartsWith(SystemInfo.deviceModel + "\r\n", text);
            }
            finally
            {
                Environment.SetEnvironmentVariable(Server, NoServer);
            }
        }

        [Fact]
        public void AFailedReportIsSentAgainOnceTheServerAnswers()
        {
            // A free port with no listener makes every report fail until the server is started on
            // that same port.
            var port = FreePort();
            Environment.SetEnvironmentVariable(Server, "http://127.0.0.1:" + port);
            using var log = new LogCapture();
            try
            {
                var scene = Game.Fresh();
                var mark = "retry " + Guid.NewGuid();
                UnityEngine.Debug.LogError(mark);
                // Failures are logged with the type Error and text starting "unity: ", so each
                // line starts "Error: unity: ".
                Assert.True(Until(scene, () => log.Lines.Any(line => line.StartsWith("Error: unity: "))));
                // Each failed try is logged two seconds on, and that log line is not reported in turn.
                Func<int> failures = () => log.Lines.Count(line => line.StartsWith("Error: unity: "));
                // Two failures, then one more game second without a third one, fits the two-second
                // gap between logged tries.
                Assert.True(Until(scene, () => failures() >= 2, 10));
                var logged = Time.time;
                Until(scene, () => Time.time > logged + 1f);
                Assert.Equal(2, failures());
                Thread.Sleep(200); // the requests of the last frame are refused before the server starts
                var file = StartReplacement(port).File;
                Assert.True(Until(scene, () => Reports(file).Any(report => report.Text.Contains(mark)), 10));
            }
            finally
            {
                Environment.SetEnvironmentVariable(Server, NoServer);
                // Unloading the scene stops its retries before the address changes for the next
                // test.
                Game.Fresh(false);
            }
        }

        // 14 Localised texts

        [Fact]
        public void LabelsFollowTheLanguageAndAnUnknownOneFallsBackToEnglish()
        {
            try
            {
                StringTable.Language = "English";
                var scene = Game.Fresh();
                scene.Wait(2f);
                var label = Label(scene, "Single player button");
                Assert.Equal("Single Player", label.text);
                // Setting the language updates labels that already exist and stores the choice
                // under "selected_language".
                StringTable.Language = "German";
                Assert.Equal(("Einzelspieler", "Mehrspieler", "German"),
                    (label.text, Label(scene, "Multiplayer button").text, PlayerPrefs.GetString("selected_language")));
                // An unknown language falls back to English, in the property, the labels and the
                // stored preference.
                StringTable.Language = "Klingon";
                Assert.Equal(("English", "Single Player", "English"), (StringTable.Language, label.text, PlayerPrefs.GetString("selected_language")));
            }
            finally
            {
                StringTable.Language = "English";
            }
        }

        [Fact]
        public void TheSavedLanguageWinsOverTheSystemsAndMissingTextsAreEmpty()
        {
            var culture = System.Globalization.CultureInfo.CurrentUICulture;
            try
            {
                System.Globalization.CultureInfo.CurrentUICulture = new System.Globalization.CultureInfo("de-DE");
                // Clearing the cached table makes the next read load it again and pick the
                // language anew, here from a German UI culture.
                ResetStringTable();
                Assert.Equal(("German", "Bleiben"), (StringTable.Language, StringTable.Get("stay")));
                // A stored preference of English overrides the German culture, and a key that is
                // not in the table gives "".
                PlayerPrefs.SetString("selected_language", "English");
                ResetStringTable();
                Assert.Equal(("Stay", ""), (StringTable.Get("stay"), StringTable.Get("no_such_text")));
                StringTable.Language = "Portuguese";
                Assert.Equal("English", StringTable.Language);
            }
            finally
            {
                System.Globalization.CultureInfo.CurrentUICulture = culture;
                StringTable.Language = "English";
            }
        }

        /// <summary>
        /// A non-consumable product with the given id; paid sets whether it has a receipt, which
        /// only a paid removal needs.
        /// </summary>
        private static PurchaseEventArgs Purchase(string id, bool paid) => new PurchaseEventArgs(new Product(id, ProductType.NonConsumable, paid));

        /// <summary>
        /// Components are looked up by their type's short name.
        /// </summary>
        private static T Get<T>(Scene scene) where T : Component => (T)scene.FindComponent(typeof(T).Name);

        private static Text Label(Scene scene, string name) => scene.Find(name).GetComponent<Text>();

        /// <summary>
        /// Each user's file sits in the default data file's folder, named after the id with
        /// ".data".
        /// </summary>
        private static string UserFile(string id) => Path.Combine(Path.GetDirectoryName(StaticData.UserDataFilePath), id + ".data");

        /// <summary>
        /// The cached table is nulled so that the next read builds it again.
        /// </summary>
        private static void ResetStringTable() => typeof(StringTable).GetField("_stringTable", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);

        /// <summary>The stand-in keeps its signed-in platform for the run; a new one starts signed out.</summary>
        private static void ResetPlayGames() => typeof(PlayGamesPlatform).GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);

        private static void EndPlayGames(string player)
        {
            // The variable is cleared before the unload and the sign-out, so nothing signs the
            // player in again on the way.
            Environment.SetEnvironmentVariable(Player, null);
            Game.Fresh(false);
            ResetPlayGames();
            FreshUser();
            File.Delete(UserFile(player));
        }

        private static void Tap(Scene scene, int times)
        {
            // Taps 0.1 s apart count as quick, so five of them open the overlay.
            for (var i = 0; i < times; i++)
            {
                Get<AdRemovingServiece>(scene).Touched();
                scene.Wait(0.1f);
            }
        }

        /// <summary>Opens the keyboard with five taps, enters the key (null cancels) and returns the final message.</summary>
        private static string EnterKey(Scene scene, string key)
        {
            var message = Label(scene, "Ad-removing message");
            // The one-second pause first keeps the taps of an earlier call from joining these
            // five.
            scene.Wait(1f);
            Tap(scene, 5);
            Assert.Equal("PLEASE ENTER THE KEY", message.text);
            TouchScreenKeyboard.Opened.text = key;
            TouchScreenKeyboard.Opened.status = key == null ? TouchScreenKeyboard.Status.Canceled : TouchScreenKeyboard.Status.Done;
            scene.Wait(0.1f);
            // The result of the wait is not checked. After ten seconds the message is returned as
            // it stands, so a test sees a timeout as the wait text.
            Until(scene, () => message.text != Wait, 10);
            return message.text;
        }

        private static List<(string Id, string Text)> Reports(string file)
        {
            try
            {
                // Each line is an id, a tab, and the report's UTF-8 text in BaseNumEncoding.
                return File.ReadAllLines(file).Select(line => line.Split('\t'))
                    .Select(parts => (parts[0], Encoding.UTF8.GetString(BaseNumEncoding.FastDecoding(parts[1])))).ToList();
            }
            catch (Exception)
            {
                return new List<(string, string)>(); // not written yet, or a line half written
            }
        }

        /// <summary>Answers the key check with the set status and text, and error reports with "ok".</summary>
        private sealed class AnsweringServer : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            /// <summary>
            /// A free port is taken when the server is created. The volatile fields are set by the
            /// test thread and read by the listener thread.
            /// </summary>
            public readonly string Url = "http://127.0.0.1:" + FreePort();
            public volatile string Answer = "";
            public volatile int Status = 200, KeyChecks;

            public AnsweringServer()
            {
                _listener.Prefixes.Add(Url + "/");
                _listener.Start();
                new Thread(() =>
                {
                    while (_listener.IsListening)
                    {
                        try
                        {
                            var context = _listener.GetContext();
                            // Requests to adremoval.php are key checks: they are counted and
                            // answered with the set status and text. Every other request is an
                            // error report, answered 200 "ok".
                            var key = context.Request.Url.AbsolutePath.EndsWith("adremoval.php");
                            KeyChecks += key ? 1 : 0;
                            // The request body is read to its end before the answer is written.
                            context.Request.InputStream.CopyTo(Stream.Null);
                            var body = Encoding.UTF8.GetBytes(key ? Answer : "ok");
                            context.Response.StatusCode = key ? Status : 200;
                            context.Response.ContentLength64 = body.Length;
                            context.Response.OutputStream.Write(body);
                            context.Response.Close();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }) { IsBackground = true }.Start();
            }

            /// <summary>
            /// Closing stops the listener. GetContext then throws, the exception is swallowed, and
            /// the loop ends because IsListening is false.
            /// </summary>
            public void Dispose() => _listener.Close();
        }
    }

    internal static class Helpers
    {
        /// <summary>
        /// The same address the Game static constructor sets. Nothing listens on port 9, so
        /// requests fail at once.
        /// </summary>
        public const string NoServer = "http://127.0.0.1:9";

        /// <summary>The server replacement, started once for the run.</summary>
        public static readonly Lazy<(string Url, string File)> Replacement = new Lazy<(string, string)>(() => StartReplacement(FreePort()));

        public static EncodedInt E(int value) => new EncodedInt(value);

        /// <summary>The default user without data, as on a first launch.</summary>
        public static User FreshUser()
        {
            // The id and name are set to the default first, because Reset keeps the id, as the
            // merge test shows.
            UserManager.ActiveUser.Id = UserManager.ActiveUser.Name = User.DefaultUserId;
            UserManager.Reset();
            return UserManager.ActiveUser;
        }

        /// <summary>Runs frames until done, at most the given wall-clock time (for answers over HTTP).</summary>
        public static bool Until(Scene scene, Func<bool> done, double seconds = 5)
        {
            // done is checked before each frame. Frames of 1/30 s game time are run with 10 ms of
            // real sleep between them, so HTTP tasks can finish, until done holds or the
            // wall-clock limit passes.
            for (var watch = Stopwatch.StartNew(); !done(); Thread.Sleep(10))
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    return false;
                }
                scene.Wait(1 / 30f);
            }
            return true;
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free loopback port, which is read and then released
            // at once.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Runs stubs/Servers on a background thread until the test process ends. Nothing may connect while it
        /// starts: HttpListener.Start crashes the process when a connection is already waiting.
        /// </summary>
        public static (string Url, string File) StartReplacement(int port)
        {
            // Each port writes its own report file in the tests' data folder.
            var file = Path.Combine(Environment.GetEnvironmentVariable("LORNETIA_DATA_PATH"), "errors-" + port + ".log");
            new Thread(() => global::Servers.Program.Main(new[] { port.ToString(), file })) { IsBackground = true }.Start();
            // The listener table is polled every 20 ms for up to 5 s. The method goes on after
            // that even if nothing is listening yet, and then waits another 100 ms.
            for (var watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < 5; Thread.Sleep(20))
            {
                if (IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(end => end.Port == port))
                {
                    break;
                }
            }
            Thread.Sleep(100);
            return ("http://127.0.0.1:" + port, file);
        }
    }

    /// <summary>The log lines raised while it is open, as "Type: text".</summary>
    internal sealed class LogCapture : IDisposable
    {
        public readonly List<string> Lines = new List<string>();
        private readonly UnityEngine.Application.LogCallback _callback;

        public LogCapture()
        {
            // Lines take the form "Type: text", such as "Error: unity: ...", which the retry test
            // counts.
            _callback = (condition, stackTrace, type) => Lines.Add(type + ": " + condition);
            UnityEngine.Application.logMessageReceived += _callback;
        }

        /// <summary>
        /// The handler is removed on dispose, so lines logged after the block are no longer added.
        /// </summary>
        public void Dispose() => UnityEngine.Application.logMessageReceived -= _callback;
    }
}
