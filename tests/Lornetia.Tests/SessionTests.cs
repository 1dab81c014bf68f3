/*
 * Drives a scene through the game's public controls and checks what the player would see and hear:
 * menus, sessions, scoring, difficulty, audio settings, overlays and task selection. Most tests
 * start from Game.Fresh or the Started helper, wait simulated time with scene.Wait, answer calls
 * through Game, and then assert on named scene objects, the music source, PlayerPrefs or the
 * active user's statistics. Sounds and Feedback collect audio clips and failure markers so these
 * can be compared as plain strings. Private GameMechanism members are reached by reflection only
 * where no public path exposes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Assets.Lornetia.Scripts.Data;
using Assets.Lornetia.Scripts.Logic;
using Assets.Lornetia.Scripts.Sound;
using Assets.Utilities.Types.Encoded;
using Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Lornetia.Tests
{
    /// <summary>
    /// Each test builds its own scene, but the active user, PlayerPrefs and static audio hooks are
    /// touched directly, so assertions compare against values read earlier in the same test rather
    /// than fixed totals.
    /// </summary>
    public class SessionTests
    {
        /// <summary>
        /// Reads the text of the Text component on the named object.
        /// </summary>
        private static string Text(Scene scene, string name) => scene.Find(name).GetComponent<Text>().text;

        /// <summary>
        /// Uses activeInHierarchy, so an object counts as hidden when it or any parent is inactive.
        /// </summary>
        private static bool Shown(Scene scene, string name) => scene.Find(name).activeInHierarchy;

        /// <summary>
        /// int.Parse throws if the Score label holds anything but an integer.
        /// </summary>
        private static int Score(Scene scene) => int.Parse(Text(scene, "Score"));

        /// <summary>
        /// Waiting 2 s first lets the menu appear, which happens after 1.5 s. The difficulty is
        /// raised before the session starts, so a session runs at the chosen setup from its first
        /// task.
        /// </summary>
        private static Scene Started(bool multiplayer = false, int harder = 0, string hold = "flat")
        {
            // The pose is set before any waiting, so the acceleration input already matches it
            // when the menu appears.
            var scene = Game.Fresh();
            scene.Hold(hold);
            scene.Wait(2f);
            for (var i = 0; i < harder; i++)
            {
                scene.Control.IncreaseDifficulty();
            }
            if (multiplayer)
            {
                scene.Control.StartMultiplePlayerSession();
            }
            else
            {
                scene.Control.StartSinglePlayerSession();
            }
            return scene;
        }

        /// <summary>
        /// WaitForCall returns -1 when no call arrives, so the assertion fails the test rather than
        /// answering a call that doesn't exist.
        /// </summary>
        private static int Lose(Scene scene)
        {
            var call = Game.WaitForCall(scene);
            Assert.NotEqual(-1, call);
            Game.AnswerWrong(scene, call);
            return call;
        }

        /// <summary>
        /// Returning to the menu lets the next session be started from the usual place.
        /// </summary>
        private static void LoseAndReturn(Scene scene)
        {
            Lose(scene);
            Game.BackToMenu(scene);
        }

        /// <summary>The shown failure feedback objects, each with its colour.</summary>
        private static string[] Feedback(Scene scene) => scene.Objects
            .Where(go => go.name.StartsWith("Feedback") && go.activeInHierarchy)
            .Select(go => go.name + (go.GetComponent<SpriteRenderer>().color.g > 0 ? " green" : " red"))
            .OrderBy(s => s).ToArray();

        /// <summary>
        /// Collects the clip names passed to AudioSource.Started while the action runs, in the
        /// order they start, and then unsubscribes so later tests aren't recorded.
        /// </summary>
        private static List<string> Sounds(Action during)
        {
            var sounds = new List<string>();
            Action<AudioSource, AudioClip> record = (source, clip) => sounds.Add(clip.name);
            AudioSource.Started += record;
            during();
            AudioSource.Started -= record;
            return sounds;
        }

        [Fact]
        public void LaunchShowsTheMenuAfterOneAndAHalfSecondsAndFadesTheThemeIn()
        {
            var scene = Game.Fresh();
            // At 1.4 s the menu is still hidden and at 1.6 s it is shown, which puts its
            // appearance between those two times.
            scene.Wait(1.4f);
            Assert.False(Shown(scene, "Menu"));
            scene.Wait(0.2f);
            Assert.True(Shown(scene, "Menu"));
            Assert.False(Shown(scene, "Score"));
            Assert.True(scene.Music.isPlaying);
            scene.Wait(1.5f);
            // By 3.1 s after launch the fade-in has reached full volume.
            Assert.Equal(1f, scene.Music.volume);
        }

        [Fact]
        public void SinglePlayerSessionScoresARightMoveEndsOnAWrongOneAndSavesTheHighscore()
        {
            var scene = Started();
            var sessions = UserManager.ActiveUser.Statistics.NumberOfSinglePlayerSessions.Value;
            Game.Answer(scene, Game.WaitForCall(scene));
            var score = Score(scene);
            Assert.InRange(score, 1, 100);

            // Losing hides the Points label and shows two feedback markers: the expected move in
            // green and the move actually made in red.
            var call = Lose(scene);
            Assert.False(Shown(scene, "Points"));
            // A move's feedback shows the orientation the phone was held in: upright is up.
            var held = Input.accelerationEvents[0].acceleration.y < -0.5f ? " up" : " down";
            // Orientation calls show an orientation marker for the expected direction. The other
            // calls show their own move, with the held-orientation suffix.
            var right = call == Game.SitUp ? "Feedback orientation up green"
                : call == Game.LayDown ? "Feedback orientation down green"
                : (call == Game.Touch ? "Feedback touch" : call == Game.Blow ? "Feedback blow" : "Feedback shake") + held + " green";
            // The expected wrong move is the opposite orientation for orientation calls, shake for
            // a touch call, and touch for any other call.
            var wrong = call == Game.SitUp ? "Feedback orientation down red"
                : call == Game.LayDown ? "Feedback orientation up red"
                : (call == Game.Touch ? "Feedback shake" : "Feedback touch") + held + " red";
            // Both sides are sorted, so the order in which the markers were activated doesn't
            // matter.
            Assert.Equal(new[] { right, wrong }.OrderBy(s => s), Feedback(scene));
            // The highscore read with EncodedInt(0) is at least the final score, and the save file
            // must exist after the session ends.
            Assert.True(UserManager.ActiveUser.GetHighscore(new EncodedInt(0), out var highscore));
            Assert.True(highscore.Value >= Score(scene));
            Assert.Equal(sessions + 1, UserManager.ActiveUser.Statistics.NumberOfSinglePlayerSessions.Value);
            Assert.True(System.IO.File.Exists(StaticData.UserDataFilePath));

            // Half a second after the loss the menu is still not back, so returning takes the
            // explicit BackToMenu step.
            scene.Wait(0.5f);
            Assert.False(Shown(scene, "Menu"));
            Game.BackToMenu(scene);
            Assert.True(Shown(scene, "Menu"));

            // Going back to the menu clears every feedback marker.
            Assert.Empty(Feedback(scene));
        }

        [Fact]
        public void MultiplayerSessionPassesToTheSecondDuckAndKeepsItsOwnHighscoreAndCounter()
        {
            // The multiplayer run starts two difficulty steps up.
            var scene = Started(multiplayer: true, harder: 2);
            var sessions = UserManager.ActiveUser.Statistics.NumberOfMultiplayerSessions.Value;
            var passed = false;
            // Each of up to six tasks waits up to 3 s (30 × 0.1 s) for a call of at least
            // Game.SitUp. A call equal to 7 ends the search, and any other call is answered
            // correctly so play continues.
            for (var task = 0; task < 6 && !passed; task++)
            {
                for (var t = 0; t < 30 && Game.Call(scene) < Game.SitUp; t++)
                {
                    scene.Wait(0.1f);
                }
                passed = Game.Call(scene) == 7;
                if (!passed)
                {
                    Game.Answer(scene, Game.Call(scene));
                }
            }
            Assert.True(passed);
            Assert.True(Shown(scene, "Second duck"));
            // Half a second after the pass, the pass effect is partly visible and no Points label
            // is shown. By 2 s the second duck is hidden again.
            scene.Wait(0.5f);
            Assert.True(scene.Find("Pass effect").GetComponent<SpriteRenderer>().color.a > 0f);
            Assert.False(Shown(scene, "Points"));
            scene.Wait(1.5f);
            Assert.False(Shown(scene, "Second duck"));

            LoseAndReturn(scene);
            // The multiplayer highscore is read with EncodedInt(102), and only the multiplayer
            // session counter is checked to rise.
            Assert.True(UserManager.ActiveUser.GetHighscore(new EncodedInt(102), out _));
            Assert.Equal(sessions + 1, UserManager.ActiveUser.Statistics.NumberOfMultiplayerSessions.Value);
        }

        [Fact]
        public void DifficultyStaysWithinTheSetupsIsShownAndSetsTheTempo()
        {
            var scene = Game.Fresh();
            scene.Wait(2f);
            // One step up shows "2" with pitch 1. Two more steps show "3" with pitch 0.25 / 0.2 =
            // 1.25, so the third step is ignored at the top.
            scene.Control.IncreaseDifficulty();
            Assert.Equal("2", Text(scene, "Difficulty"));
            Assert.Equal(1f, scene.Music.pitch, 3);
            scene.Control.IncreaseDifficulty();
            scene.Control.IncreaseDifficulty();
            Assert.Equal("3", Text(scene, "Difficulty"));
            Assert.Equal(0.25f / 0.2f, scene.Music.pitch, 3);
            // Four steps down from "3" stop at "1", where the pitch is 0.25 / 0.3 ≈ 0.833.
            for (var i = 0; i < 4; i++)
            {
                scene.Control.DecreaseDifficulty();
            }
            Assert.Equal("1", Text(scene, "Difficulty"));
            Assert.Equal(0.25f / 0.3f, scene.Music.pitch, 3);
        }

        [Fact]
        public void RateTheAppShowsOnTheTwentiethGameAndNeverAgainOnceDeclined()
        {
            var scene = Started();
            // The counter is preset after the session starts. With it at 18, the overlay stays
            // hidden after this game and appears after the next one.
            PlayerPrefs.SetInt("played_games_counter_for_app_rate", 18);
            LoseAndReturn(scene);
            Assert.False(Shown(scene, "Rate-the-app overlay"));
            scene.Control.StartSinglePlayerSession();
            LoseAndReturn(scene);
            Assert.True(Shown(scene, "Rate-the-app overlay"));

            // After declining, one more finished game leaves the counter at -1, which the test
            // name reads as never asking again.
            scene.Control.DeactivateRateTheAppRequest();
            scene.Control.StartSinglePlayerSession();
            LoseAndReturn(scene);
            Assert.Equal(-1, PlayerPrefs.GetInt("played_games_counter_for_app_rate"));
        }

        [Fact]
        public void EscapeTogglesTheLeaveOverlayInTheMenusOnlyAndQuitEndsTheApp()
        {
            var scene = Game.Fresh();
            scene.Wait(2f);
            // In the menu, Escape opens the leave overlay and a second press closes it. Each press
            // gets 0.1 s to be handled.
            Input.PressKey(KeyCode.Escape);
            scene.Wait(0.1f);
            Assert.True(Shown(scene, "Leave/stay overlay"));
            Input.PressKey(KeyCode.Escape);
            scene.Wait(0.1f);
            Assert.False(Shown(scene, "Leave/stay overlay"));

            scene.Control.StartSinglePlayerSession();
            // During a session, Escape leaves the overlay hidden.
            Input.PressKey(KeyCode.Escape);
            scene.Wait(0.1f);
            Assert.False(Shown(scene, "Leave/stay overlay"));

            // Quitting only raises EngineHost.QuitRequested, which the test checks in place of the
            // app closing.
            scene.Control.QuitTheApp();
            Assert.True(EngineHost.QuitRequested);
        }

        [Fact]
        public void MusicAndSoundTogglesSwitchAndAreRememberedAtTheNextStart()
        {
            var scene = Game.Fresh();
            scene.Wait(2f);
            var music = (MusicToggleButton)scene.FindComponent("MusicToggleButton");
            // Turning music off stops playback and swaps the button sprite to "Music off".
            music.Toggle();
            Assert.False(scene.Music.isPlaying);
            Assert.Equal("Music off", music.GetComponent<Image>().sprite.name);
            var sfx = (SfxToggleButton)scene.FindComponent("SfxToggleButton");
            sfx.Toggle();
            // With effects off, SoundManager.Play starts no clip.
            Assert.Empty(Sounds(() => SoundManager.Instance.Play(SoundManager.SoundEffectName.Success)));

            // Unloading and rebuilding with Scene.Build, instead of Game.Fresh, checks that both
            // settings come back on the next start.
            EngineHost.Unload();
            scene = Scene.Build();
            scene.Wait(2f);
            Assert.False(scene.Music.isPlaying);
            Assert.Equal("Sfx off", scene.FindComponent("SfxToggleButton").GetComponent<Image>().sprite.name);
            // Turning effects back on plays exactly one ButtonClick, which is the toggle's own
            // click.
            Assert.Equal(new[] { "ButtonClick" }, Sounds(() => ((SfxToggleButton)scene.FindComponent("SfxToggleButton")).Toggle()));
            ((MusicToggleButton)scene.FindComponent("MusicToggleButton")).Toggle();
            Assert.True(scene.Music.isPlaying);
        }

        [Fact]
        public void ATaskTimesOutAfterTwoBarsAndTheFirstCallComesAfterTheCountIn()
        {
            var scene = Started(hold: "tilted");
            // Easy setup: 0.3 s beat steps; the first task is called on the sixth step.
            scene.Wait(1.6f);
            // No call has come by 1.7 s, and the next 0.5 s wait catches the first one.
            Assert.Equal(-1, Game.WaitForCall(scene, 0.1f));
            Game.WaitForCall(scene, 0.5f);
            // 2.2 s after the call, the Points label still counts down between 85 and 99, and
            // TimeUp hasn't sounded.
            var sounds = Sounds(() => scene.Wait(2.2f));
            Assert.True(Shown(scene, "Points"));
            Assert.InRange(int.Parse(Text(scene, "Points")), 85, 99);
            Assert.DoesNotContain("TimeUp", sounds);
            // Within the following 0.5 s the task times out: TimeUp plays and Points is hidden.
            Assert.Contains("TimeUp", Sounds(() => scene.Wait(0.5f)));
            Assert.False(Shown(scene, "Points"));
        }

        [Fact]
        public void OrientationReportsDuringOtherTasksAreDroppedAndTheRewardFollowsTheTimeLeft()
        {
            var scene = Started();
            var reports = new List<Vector3>();
            ((AccelerationBasedInput)scene.FindComponent("AccelerationBasedInput")).OrientationChanged += reports.Add;
            scene.Hold("upright");
            scene.Wait(0.2f);
            scene.Hold("flat");
            scene.Wait(0.2f);
            Assert.Equal(new[] { Vector3.up, Vector3.forward }, reports);

            var call = Game.WaitForCall(scene);
            // Orientation calls are answered until a touch, blow or shake call comes, so that the
            // pose change below happens during a task that isn't about orientation.
            while (call == Game.SitUp || call == Game.LayDown)
            {
                Game.Answer(scene, call);
                call = Game.WaitForCall(scene);
            }
            var task = call == Game.Touch ? PlayersTask.Touch : call == Game.Blow ? PlayersTask.Blow : PlayersTask.ShakeIt;
            var solved = UserManager.ActiveUser.Statistics.SucceededTaskCounter(task).Value;
            var before = Score(scene);
            scene.Wait(0.4f);
            // Holding upright during this task doesn't end it, and Points stays shown.
            scene.Hold("upright");
            scene.Wait(0.3f);
            Assert.True(Shown(scene, "Points"));
            Game.Answer(scene, call);
            // The phase fields are read after the answer. For example, if _phaseTime is 0.7 and
            // _phaseDuration is 2.4, the reward is floor((1 − 0.2917) × 100) = 70.
            var phaseTime = Game.Field<float>(scene.Mechanism, "_phaseTime");
            var phaseDuration = Game.Field<float>(scene.Mechanism, "_phaseDuration");
            Assert.Equal(before + Mathf.FloorToInt((1f - phaseTime / phaseDuration) * 100), Score(scene));
            Assert.Equal(solved + 1, UserManager.ActiveUser.Statistics.SucceededTaskCounter(task).Value);
        }

        [Fact]
        public void SpeedUpsComeAfterEnoughSuccessesRaiseTheTempoAndResetOnFailure()
        {
            var scene = Started();
            var speedUps = 0;
            var shown = false;
            // Counts rising edges only, so a notification that stays visible over many steps
            // counts once.
            scene.Stepped += () =>
            {
                speedUps += Shown(scene, "Speed-up notification") && !shown ? 1 : 0;
                shown = Shown(scene, "Speed-up notification");
            };
            // Easy: 3 successes to the first speed-up, 4 more to the second, which shortens the beat.
            for (var task = 0; task < 7; task++)
            {
                Game.Answer(scene, Game.WaitForCall(scene));
            }
            scene.Wait(0.6f);
            // Seven successes give two speed-ups. The tempo moves a quarter of the way from 0.3 to
            // 0.2, which is 0.275, so the pitch is 0.25 / 0.275 ≈ 0.909.
            Assert.Equal(2, speedUps);
            Assert.Equal(0.25f / Mathf.Lerp(0.3f, 0.2f, 0.25f), scene.Music.pitch, 3);
            // The star emission multiplier is 10, with at least three particles per success.
            Assert.Equal(10f, scene.Stars.emission.rateOverDistanceMultiplier);
            Assert.True(scene.Stars.particleCount >= 7 * 3);

            LoseAndReturn(scene);
            // A loss restores the starting pitch (≈ 0.833) and stops star emission.
            Assert.Equal(0.25f / 0.3f, scene.Music.pitch, 3);
            Assert.Equal(0f, scene.Stars.emission.rateOverDistanceMultiplier);

            // Shown again while it moves, it moves anew and goes.
            var notification = (SpeedUpNotification)scene.FindComponent("SpeedUpNotification");
            // The second Show comes 0.2 s after the first. Within 0.7 s after it the notification
            // is hidden.
            notification.Show();
            scene.Wait(0.2f);
            notification.Show();
            scene.Wait(0.7f);
            Assert.False(Shown(scene, "Speed-up notification"));
        }

        [Fact]
        public void TasksAreDrawnFromTheFrontHalfAndMoveUpPushesTheDrawnTaskBack()
        {
            // The scene is built with no microphone devices, and a device is added only after the
            // first draw. The drawn list then holds four tasks and no Blow.
            Game.Fresh(build: false);
            Microphone.SetDevices();
            var scene = Scene.Build();
            scene.Wait(0.2f);
            var draw = typeof(GameMechanism).GetMethod("GetNextTask", BindingFlags.Instance | BindingFlags.NonPublic);
            var moveUp = typeof(GameMechanism).GetMethod("MoveUp", BindingFlags.Instance | BindingFlags.NonPublic);
            // Reads the Task field of each entry in _taskCounters, in their stored order.
            Func<PlayersTask[]> order = () => Game.Field<Array>(scene.Mechanism, "_taskCounters").Cast<object>()
                .Select(c => (PlayersTask)c.GetType().GetField("Task").GetValue(c)).ToArray();

            draw.Invoke(scene.Mechanism, new object[] { false });
            Microphone.SetDevices("Built-in Microphone");
            Assert.Equal(new[] { PlayersTask.SitUp, PlayersTask.LayDown, PlayersTask.ShakeIt, PlayersTask.Touch }, order());
            // Forty draws each return one of the first two of the four tasks.
            for (var i = 0; i < 40; i++)
            {
                Assert.Contains((PlayersTask)draw.Invoke(scene.Mechanism, new object[] { false }), order().Take(2));
            }

            // MoveUp(0) puts SitUp second. MoveUp(1) then moves it from second place to last.
            moveUp.Invoke(scene.Mechanism, new object[] { 0 });
            Assert.Equal(new[] { PlayersTask.LayDown, PlayersTask.SitUp, PlayersTask.ShakeIt, PlayersTask.Touch }, order());
            moveUp.Invoke(scene.Mechanism, new object[] { 1 });
            Assert.Equal(new[] { PlayersTask.LayDown, PlayersTask.ShakeIt, PlayersTask.Touch, PlayersTask.SitUp }, order());
            // After these moves, the entry now last, which is SitUp, has a Count of 0.
            var counter = Game.Field<Array>(scene.Mechanism, "_taskCounters").GetValue(3);
            Assert.Equal(0, counter.GetType().GetField("Count").GetValue(counter));
        }
    }
}
