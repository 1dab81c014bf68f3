/*
 * What the tests share: one data folder for the run, a fresh scene as the example host builds it,
 * the device in a known state, and the player's answer to the duck's call.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lornetia.Tests
{
    public static class Game
    {
        /// <summary>Animator states of the duck's calls: 2 sit up, 3 lie down, 4 touch, 5 blow, 6 shake.</summary>
        public const int SitUp = 2, LayDown = 3, Touch = 4, Blow = 5, ShakeIt = 6;

        static Game()
        {
            // Its name holds "user", as a phone's data folder may (/data/user/0/...): only the file takes the player's id.
            var folder = Path.Combine(Path.GetTempPath(), "lornetia-user-tests-" + Environment.ProcessId);
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("LORNETIA_DATA_PATH", folder);
            // No request leaves this machine: nothing listens on port 9 unless a test starts a server.
            Environment.SetEnvironmentVariable("LORNETIA_SERVER", "http://127.0.0.1:9");
        }

        /// <summary>Unloads what a test before left and builds the scene anew, the phone lying flat and quiet.</summary>
        public static Scene Fresh(bool build = true)
        {
            EngineHost.Unload();
            // A new launch has no log handlers of unloaded scenes' ErrorReporters, which would
            // answer each logged error with another one, endlessly.
            var field = typeof(Application).GetField("logMessageReceived", BindingFlags.Static | BindingFlags.NonPublic);
            var handlers = ((Delegate)field.GetValue(null))?.GetInvocationList() ?? new Delegate[0];
            field.SetValue(null, Delegate.Combine(handlers.Where(h => !(h.Target is UnityEngine.Object o) || o != null).ToArray()));
            PlayerPrefs.DeleteAll();
            Input.SetTouchCount(0);
            Input.SetTouchSupported(true);
            Microphone.SetBlowing(false);
            TouchScreenKeyboard.SetSupported(true);
            var scene = build ? Scene.Build() : null;
            scene?.Hold("flat");
            return scene;
        }

        public static int Call(Scene scene) => scene.Duck.GetInteger("state");

        /// <summary>Runs frames until the duck calls a task, at most the given time; returns the call.</summary>
        public static int WaitForCall(Scene scene, float seconds = 6f)
        {
            for (var t = 0f; t < seconds; t += 0.1f)
            {
                if (Call(scene) >= SitUp && Call(scene) <= ShakeIt)
                {
                    return Call(scene);
                }
                scene.Wait(0.1f);
            }
            return -1;
        }

        /// <summary>Makes the move that the call asks for, once the controller listens again.</summary>
        public static void Answer(Scene scene, int call)
        {
            scene.Wait(0.4f);
            switch (call)
            {
                case SitUp: scene.Hold("upright"); break;
                case LayDown: scene.Hold("flat"); break;
                case Touch: Input.SetTouchCount(4); break;
                case Blow: Microphone.SetBlowing(true); break;
                case ShakeIt: scene.Shake(); break;
            }
            scene.Wait(1f);
            Input.SetTouchCount(0);
            Microphone.SetBlowing(false);
        }

        /// <summary>
        /// A move that is wrong for the call and not filtered out: the other orientation at once for
        /// a sit-up or lie-down (which no held phone can answer then), a shake for a touch, else a touch.
        /// </summary>
        public static void AnswerWrong(Scene scene, int call)
        {
            if (call == SitUp || call == LayDown)
            {
                scene.Hold(call == SitUp ? "flat" : "upright");
                scene.Wait(4f);
                return;
            }
            scene.Wait(0.4f);
            if (call == Touch)
            {
                scene.Shake();
            }
            else
            {
                Input.SetTouchCount(4);
            }
            scene.Wait(1f);
        }

        public static T Field<T>(object target, string name) =>
            (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

        /// <summary>After a failure: lift the fingers, touch again, and the menu comes back.</summary>
        public static void BackToMenu(Scene scene)
        {
            Input.SetTouchCount(0);
            scene.Wait(1f);
            Input.SetTouchCount(1);
            scene.Wait(0.2f);
            Input.SetTouchCount(0);
        }
    }
}
