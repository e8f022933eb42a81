// Plain stand-in for the Unity engine's runtime services (Time, Debug, Application, PlayerPrefs,
// JsonUtility, Resources), written from the project's callers; not Unity's code.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    /// <summary>The game clock: 60 frames a second of game time, whatever the machine's speed.</summary>
    public static class Time
    {
        static readonly Stopwatch real = Stopwatch.StartNew();

        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static int frameCount { get; private set; }
        static float framedRealTime;

        /// <summary>
        /// Real time since the program started. Frames here may run faster than the wall clock, but in the engine
        /// real time passes at least a frame's time (1/60 s) from one frame to the next, so each frame moves it on by that.
        /// </summary>
        public static float realtimeSinceStartup => Math.Max((float)real.Elapsed.TotalSeconds, framedRealTime);

        internal static void Advance(float dt)
        {
            framedRealTime = Math.Max(framedRealTime + dt, (float)real.Elapsed.TotalSeconds);
            frameCount++;
            unscaledTime += dt;
            deltaTime = dt;
            time += deltaTime;
        }

        internal static void Reset()
        {
            time = deltaTime = unscaledTime = 0f;
            frameCount = 0;
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    /// <summary>The engine's log; each line goes to the console with its game time.</summary>
    public static class Debug
    {
        public static bool isDebugBuild => true;

        /// <summary>Where log lines go; the runner prints them, tests may quiet them.</summary>
        public static Action<string> Output = Console.WriteLine;

        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null", "");
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null", "");
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null", "");
        public static void LogException(Exception exception) =>
            Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "");
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message, Object context) => LogError(message);

        static void Write(LogType type, string text, string stack)
        {
            var tag = type switch { LogType.Warning => "warning: ", LogType.Error => "error: ", LogType.Exception => "exception: ", _ => "" };
            Output?.Invoke($"[{Time.time,8:0.00}] {tag}{text}" + (type == LogType.Exception && stack.Length > 0 ? "\n" + stack : ""));
            Application.Raise(text, stack, type);
        }
    }

    /// <summary>The running program's settings and folders.</summary>
    public static class Application
    {
        /// <summary>The folder for saved files: ASHGRID_DATA_DIR when set, else a per-user folder.</summary>
        public static string persistentDataPath
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("ASHGRID_DATA_DIR");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Ashgrid");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static bool isPlaying => true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;

        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Raise(string text, string stack, LogType type) => logMessageReceived?.Invoke(text, stack, type);
    }

    /// <summary>Small saved values, kept in a file under persistentDataPath.</summary>
    public static class PlayerPrefs
    {
        static JObject values;
        static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.json");

        static JObject Values
        {
            get
            {
                if (values != null) return values;
                try { values = File.Exists(FilePath) ? JObject.Parse(File.ReadAllText(FilePath)) : new JObject(); }
                catch (Exception) { values = new JObject(); }
                return values;
            }
        }

        /// <summary>Reads the file again at the next access, as a restarted program would.</summary>
        internal static void Reload() => values = null;

        public static int GetInt(string key, int defaultValue = 0) => Values[key]?.Type == JTokenType.Integer ? (int)Values[key] : defaultValue;
        public static void SetInt(string key, int value) => Values[key] = value;
        public static string GetString(string key, string defaultValue = "") => Values[key]?.Type == JTokenType.String ? (string)Values[key] : defaultValue;
        public static void SetString(string key, string value) => Values[key] = value;
        public static void Save() => File.WriteAllText(FilePath, Values.ToString());
    }

    /// <summary>JSON of public fields and [SerializeField] private fields, as the engine serialises them.</summary>
    public static class JsonUtility
    {
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        };

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint) =>
            obj == null ? "" : JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, settings);
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, settings);
        sealed class FieldResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var members = new List<MemberInfo>();
                for (var t = objectType; t != null && t != typeof(object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || f.GetCustomAttribute<SerializeField>() != null)
                            && !f.Name.Contains("k__BackingField"))
                            members.Add(f);
                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                return p;
            }
        }
    }

    /// <summary>Assets bundled with the build: this stand-in ships none, so every load is null.</summary>
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => null;
        public static Object Load(string path) => null;

        /// <summary>MoonSharp looks its scripts up through this when it finds the engine; there are none.</summary>
        public static Object[] LoadAll(string path, Type systemTypeInstance) => new Object[0];
    }

    /// <summary>A text asset, as MoonSharp's script loader reads one by reflection.</summary>
    public class TextAsset : Object
    {
        public string text => "";
    }
}
