/*
 * The example host: it does the engine's part from the command line. It builds the scene, reads one
 * command a line from standard input, runs frames only on "wait", and prints what changed for the
 * player after each frame: objects shown or hidden, texts, the duck's animation, the music, the
 * stars and the sounds started. Log lines are printed by the engine stand-in itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    public static class Program
    {
        private static readonly string[] DuckStates = { "idle", "did it", "sit up!", "lie down!", "touch!", "blow!", "shake it!", "pass!", "failed" };

        public static int Main()
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var scene = Scene.Build();
            var shown = Snapshot(scene);
            AudioSource.Started += (source, clip) =>
            {
                if (clip.name != "Microphone")
                {
                    Print("sound: " + clip.name);
                }
            };
            // Frames run in real time, so that web requests are answered while the game runs.
            scene.Stepped += () =>
            {
                shown = PrintChanges(shown, Snapshot(scene));
                Thread.Sleep((int)(Time.deltaTime * 1000));
            };

            string line;
            while (!EngineHost.QuitRequested && (line = Console.ReadLine()) != null)
            {
                // A # starts a comment.
                line = line.Split('#')[0].Trim();
                var words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }
                Console.WriteLine("> " + line);
                try
                {
                    Run(scene, words[0], words.Length > 1 ? words[1].Trim() : string.Empty);
                }
                catch (Exception e) when (e is ArgumentException || e is FormatException || e is InvalidOperationException)
                {
                    Console.WriteLine("  ? " + e.Message);
                }
                shown = PrintChanges(shown, Snapshot(scene));
                var points = scene.Find("Points");
                if (points.activeInHierarchy)
                {
                    Print("points: " + points.GetComponent<Text>().text);
                }
            }
            EngineHost.Unload();
            return 0;
        }

        private static void Run(Scene scene, string command, string argument)
        {
            switch (command)
            {
                case "wait":
                    scene.Wait(float.Parse(argument, CultureInfo.InvariantCulture));
                    break;
                case "press":
                    var parts = argument.Split('.');
                    var component = scene.FindComponent(parts[0]) ?? throw new ArgumentException("no component " + parts[0]);
                    var method = parts.Length == 2 ? component.GetType().GetMethod(parts[1], BindingFlags.Public | BindingFlags.Instance, Type.EmptyTypes) : null;
                    (method ?? throw new ArgumentException("no method " + argument)).Invoke(component, null);
                    break;
                case "hold":
                    scene.Hold(argument);
                    break;
                case "shake":
                    scene.Shake();
                    break;
                case "touch":
                    Input.SetTouchCount(int.Parse(argument));
                    break;
                case "blow":
                case "quiet":
                    Microphone.SetBlowing(command == "blow");
                    break;
                case "key":
                    Input.PressKey(Enum.Parse<KeyCode>(argument, true));
                    break;
                case "type":
                    Keyboard().text = argument;
                    break;
                case "keyboard":
                    Keyboard().status = argument == "done" ? TouchScreenKeyboard.Status.Done : TouchScreenKeyboard.Status.Canceled;
                    break;
                case "quit":
                    Application.Quit();
                    break;
                default:
                    throw new ArgumentException("unknown command " + command);
            }
        }

        private static TouchScreenKeyboard Keyboard() =>
            TouchScreenKeyboard.Opened ?? throw new InvalidOperationException("no keyboard is open");

        private static Dictionary<string, string> Snapshot(Scene scene)
        {
            var state = new Dictionary<string, string>();
            foreach (var go in scene.Objects)
            {
                var sprite = go.GetComponent<SpriteRenderer>();
                state[go.name] = !go.activeInHierarchy ? "hidden" :
                    sprite != null && sprite.color.g != sprite.color.r ? (sprite.color.g > 0 ? "shown green" : "shown red") : "shown";
                var text = go.GetComponent<Text>();
                if (text != null && go.activeInHierarchy && go.name != "Points")
                {
                    state[go.name + " text"] = text.text;
                }
            }
            var duck = scene.Duck.GetInteger("state");
            state["duck"] = duck >= 0 && duck < DuckStates.Length ? DuckStates[duck] : "-";
            state["music"] = scene.Music.isPlaying ? "playing at pitch " + scene.Music.pitch.ToString("0.00") : "stopped";
            state["stars emitted"] = scene.Stars.particleCount.ToString();
            return state;
        }

        private static Dictionary<string, string> PrintChanges(Dictionary<string, string> before, Dictionary<string, string> now)
        {
            foreach (var entry in now)
            {
                if (!before.TryGetValue(entry.Key, out var old) || old != entry.Value)
                {
                    Print(entry.Key + ": " + entry.Value);
                }
            }
            return now;
        }

        private static void Print(string change) => Console.WriteLine("  [" + Time.time.ToString("0.00") + "s] " + change);
    }
}
