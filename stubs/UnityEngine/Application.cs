// Stand-in for the game engine: Application, logging, PlayerPrefs, Resources, JsonUtility, screen
// settings and the attributes the scripts carry.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public enum SystemLanguage { Chinese, Danish, Dutch, English, French, German, Italian, Japanese, Korean, Polish, Portuguese, Russian, Spanish, Swedish, Turkish, Unknown }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        /// <summary>The folder named by LORNETIA_DATA_PATH, else "persistent" under the working directory.</summary>
        public static string persistentDataPath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("LORNETIA_DATA_PATH");
                path = string.IsNullOrEmpty(path) ? Path.Combine(Directory.GetCurrentDirectory(), "persistent") : path;
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>
        /// Always true here; in the editor the engine gives false outside play mode.
        /// </summary>
        public static bool isPlaying => true;

        public static int targetFrameRate { get; set; } = -1;

        /// <summary>The current culture's language, Unknown where the list lacks it.</summary>
        public static SystemLanguage systemLanguage
        {
            get
            {
                var culture = CultureInfo.CurrentUICulture;
                var name = culture.IsNeutralCulture ? culture.EnglishName : culture.Parent.EnglishName;
                return Enum.TryParse<SystemLanguage>(name, out var language) ? language : SystemLanguage.Unknown;
            }
        }

        /// <summary>Sends OnApplicationQuit to every component and tells the host to end.</summary>
        public static void Quit()
        {
            foreach (var behaviour in MonoBehaviour.All.ToArray())
            {
                behaviour.Send("OnApplicationQuit");
            }
            EngineHost.QuitRequested = true;
        }

        internal static void Raise(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
    }

    public interface ILogger
    {
        bool logEnabled { get; set; }
    }

    public class Logger : ILogger
    {
        public bool logEnabled { get; set; } = true;
    }

    public static class Debug
    {
        public static ILogger unityLogger { get; } = new Logger();

        public static void Log(object message) => Write(message, LogType.Log, null);

        public static void LogWarning(object message) => Write(message, LogType.Warning, null);

        public static void LogError(object message) => Write(message, LogType.Error, null);

        public static void LogException(Exception exception) =>
            Write(exception.GetType().Name + ": " + exception.Message, LogType.Exception, exception.StackTrace);

        private static void Write(object message, LogType type, string stackTrace)
        {
            if (!unityLogger.logEnabled)
            {
                return;
            }
            var text = message?.ToString() ?? "Null";
            Console.WriteLine(type + ": " + text);
            Application.Raise(text, stackTrace ?? Environment.StackTrace, type);
        }
    }

    /// <summary>Kept in memory, written to playerprefs.json under persistentDataPath on Save.</summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, JsonElement> _prefs;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.json");

        private static Dictionary<string, JsonElement> Prefs => _prefs ??= File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(FilePath))
            : new Dictionary<string, JsonElement>();

        public static bool HasKey(string key) => Prefs.ContainsKey(key);

        public static int GetInt(string key, int defaultValue = 0) =>
            Prefs.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetInt32() : defaultValue;

        public static void SetInt(string key, int value) => Prefs[key] = JsonSerializer.SerializeToElement(value);

        public static string GetString(string key, string defaultValue = "") =>
            Prefs.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : defaultValue;

        public static void SetString(string key, string value) => Prefs[key] = JsonSerializer.SerializeToElement(value);

        public static void DeleteAll() => Prefs.Clear();

        /// <summary>
        /// Only Save writes the file here; the engine also writes PlayerPrefs when the application
        /// quits.
        /// </summary>
        public static void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(Prefs));
    }

    public class TextAsset : Object
    {
        public TextAsset(string text)
        {
            this.text = text;
        }

        public string text { get; }
    }

    public static class Resources
    {
        /// <summary>Reads a data file shipped in the Resources folder beside the program, any extension.</summary>
        public static T Load<T>(string path) where T : Object
        {
            var folder = Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetDirectoryName(path) ?? string.Empty);
            // Only text files load here: the first file of that name with any extension becomes a
            // TextAsset. Any other T gets null from the as cast, where the engine loads assets of
            // every type.
            var file = Directory.Exists(folder) ? Directory.GetFiles(folder, Path.GetFileName(path) + ".*").FirstOrDefault() : null;
            return file == null ? null : new TextAsset(File.ReadAllText(file)) { name = Path.GetFileName(path) } as T;
        }
    }

    /// <summary>Public and [SerializeField] fields to JSON and back, through System.Text.Json.</summary>
    public static class JsonUtility
    {
        public static string ToJson(object obj)
        {
            var json = new JsonObject();
            foreach (var field in Fields(obj.GetType()))
            {
                // Values go through System.Text.Json's defaults, so a nested class or struct gives
                // its public properties and not its fields. The engine writes the serialized
                // fields of nested serializable types.
                json[field.Name] = JsonSerializer.SerializeToNode(field.GetValue(obj), field.FieldType);
            }
            return json.ToJsonString();
        }

        public static T FromJson<T>(string json)
        {
            var obj = Activator.CreateInstance(typeof(T), true);
            var node = JsonNode.Parse(json).AsObject();
            foreach (var field in Fields(typeof(T)))
            {
                if (node[field.Name] is JsonNode value)
                {
                    field.SetValue(obj, value.Deserialize(field.FieldType));
                }
            }
            return (T)obj;
        }

        /// <summary>What the engine serializes: public and [SerializeField] fields, not [NonSerialized] ones.</summary>
        internal static bool IsSerialized(FieldInfo field) =>
            (field.IsPublic || field.IsDefined(typeof(SerializeField))) && !field.IsDefined(typeof(NonSerializedAttribute));

        private static IEnumerable<FieldInfo> Fields(Type type) =>
            type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(IsSerialized);
    }

    public static class Screen
    {
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public class PropertyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute { }

    public class HeaderAttribute : PropertyAttribute
    {
        /// <summary>
        /// The header text is dropped here; the engine's attribute keeps it in a header field.
        /// </summary>
        public HeaderAttribute(string header) { }
    }

    public class SpaceAttribute : PropertyAttribute { }

    public class RangeAttribute : PropertyAttribute
    {
        /// <summary>
        /// The bounds are dropped here; the engine's attribute keeps them in min and max fields.
        /// </summary>
        public RangeAttribute(float min, float max) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type m_Type;

        public RequireComponent(Type type)
        {
            m_Type = type;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string menuName { get; set; }
    }
}
