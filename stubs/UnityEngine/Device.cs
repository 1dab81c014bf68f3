// Stand-in for the game engine: the phone (input, sensors, microphone, on-screen keyboard, system
// info). The Set... methods and the keyboard's status setter are the stand-in's own: the host
// uses them to hand in the player's moves.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    public enum KeyCode { None = 0, Backspace = 8, Return = 13, Escape = 27, Space = 32 }

    public struct AccelerationEvent
    {
        public Vector3 acceleration;
        public float deltaTime;
    }

    public class Gyroscope
    {
        public bool enabled { get; set; }

        public Vector3 gravity => Input.Acceleration;
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> DownThisFrame = new HashSet<KeyCode>();
        private static readonly Dictionary<string, float> Axes = new Dictionary<string, float>();
        internal static Vector3 Acceleration = new Vector3(0, 0, -1);

        public static int touchCount { get; private set; }

        public static bool touchSupported { get; private set; } = true;

        public static bool multiTouchEnabled { get; set; }

        public static Gyroscope gyro { get; } = new Gyroscope();

        /// <summary>The sensor's readings of this frame: one event with the held acceleration.</summary>
        public static AccelerationEvent[] accelerationEvents { get; private set; } = new AccelerationEvent[0];

        public static bool GetKeyDown(KeyCode key) => DownThisFrame.Contains(key);

        public static float GetAxis(string axisName) => Axes.TryGetValue(axisName, out var value) ? value : 0f;

        public static void SetTouchCount(int fingers) => touchCount = fingers;

        public static void SetTouchSupported(bool supported) => touchSupported = supported;

        /// <summary>The acceleration the phone measures from the next frame on, in g (lying flat: 0, 0, -1).</summary>
        public static void SetAcceleration(Vector3 acceleration) => Acceleration = acceleration;

        /// <summary>The key goes down in the next frame.</summary>
        public static void PressKey(KeyCode key) => Pressed.Add(key);

        public static void SetAxis(string axisName, float value) => Axes[axisName] = value;

        internal static void BeginFrame()
        {
            DownThisFrame.Clear();
            DownThisFrame.UnionWith(Pressed);
            Pressed.Clear();
            accelerationEvents = new[] { new AccelerationEvent { acceleration = Acceleration, deltaTime = Time.deltaTime } };
        }
    }

    public static class SystemInfo
    {
        public static string deviceUniqueIdentifier { get; } =
            Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(Environment.MachineName))).ToLowerInvariant();

        public static bool supportsGyroscope { get; private set; }

        public static string deviceModel => "Stand-in phone";

        public static string operatingSystem => RuntimeInformation.OSDescription;

        public static void SetSupportsGyroscope(bool supported) => supportsGyroscope = supported;
    }

    /// <summary>Records what the host says the phone hears: silence, or the noise of blowing into it.</summary>
    public static class Microphone
    {
        private const int Frequency = 44100;
        private static readonly Dictionary<string, AudioClip> Recording = new Dictionary<string, AudioClip>();
        private static readonly System.Random Noise = new System.Random();
        private static float _low;
        private static float _lower;
        private static int _minFrequency = Frequency, _maxFrequency = Frequency;

        public static string[] devices { get; private set; } = { "Built-in Microphone" };

        private static bool _blowing;

        public static void SetBlowing(bool blowing) => _blowing = blowing;

        public static void SetDevices(params string[] names) => devices = names;

        /// <summary>The rates the microphone reports; 0, 0 means that it records at any rate.</summary>
        public static void SetDeviceCaps(int minFreq = Frequency, int maxFreq = Frequency) => (_minFrequency, _maxFrequency) = (minFreq, maxFreq);

        public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq)
        {
            minFreq = _minFrequency;
            maxFreq = _maxFrequency;
        }

        /// <summary>Records nothing and returns null for a device that isn't there or a rate of 0.</summary>
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            if (Array.IndexOf(devices, deviceName) < 0 || frequency <= 0)
            {
                Recording.Remove(deviceName);
                return null;
            }
            var clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            clip.Position = 1;
            Recording[deviceName] = clip;
            return clip;
        }

        public static bool IsRecording(string deviceName) => Recording.ContainsKey(deviceName);

        public static int GetPosition(string deviceName) => Recording.TryGetValue(deviceName, out var clip) ? clip.Position : 0;

        /// <summary>Writes the frame's samples: band-limited rumble with a hiss while blowing, else silence.</summary>
        internal static void Record(float deltaTime)
        {
            foreach (var clip in Recording.Values)
            {
                var count = (int)Math.Round(deltaTime * clip.frequency);
                for (var i = 0; i < count; i++)
                {
                    var sample = 0f;
                    if (_blowing)
                    {
                        var white = (float)(Noise.NextDouble() * 2 - 1);
                        _low += 0.13f * (white - _low);
                        _lower += 0.014f * (white - _lower);
                        sample = Mathf.Clamp(4f * (_low - _lower) + 0.1f * (float)(Noise.NextDouble() * 2 - 1), -1f, 1f);
                    }
                    clip.Samples[clip.Position] = sample;
                    clip.Position = (clip.Position + 1) % clip.Samples.Length;
                }
            }
        }
    }

    public enum TouchScreenKeyboardType { Default, ASCIICapable, NumbersAndPunctuation, URL, NumberPad, PhonePad, NamePhonePad, EmailAddress }

    public class TouchScreenKeyboard
    {
        public enum Status { Visible, Done, Canceled, LostFocus }

        public static bool isSupported { get; private set; } = true;

        /// <summary>The keyboard opened last, for the host to type into and close.</summary>
        public static TouchScreenKeyboard Opened { get; private set; }

        public string text { get; set; }

        /// <summary>Visible while open; the host sets Done or Canceled.</summary>
        public Status status { get; set; }

        public static void SetSupported(bool supported) => isSupported = supported;

        public static TouchScreenKeyboard Open(string text, TouchScreenKeyboardType keyboardType) =>
            Opened = new TouchScreenKeyboard { text = text, status = Status.Visible };
    }
}
