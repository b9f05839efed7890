// Stand-in for the Unity engine: its clock, screen, application paths, PlayerPrefs, JsonUtility and console log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// A clock that advances by each frame's step, so that a host may run frames without waiting.
    /// </summary>
    public static class Time
    {
        static double now;
        public static float time => (float)now;
        /// <summary>
        /// This stub has no timeScale, so unscaledTime always equals time; in Unity they differ
        /// whenever timeScale is not 1.
        /// </summary>
        public static float unscaledTime => (float)now;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime => deltaTime;

        internal static void Advance(float step)
        {
            now += step;
            deltaTime = step;
        }

        internal static void Reset() => now = deltaTime = 0f;
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;

        /// <summary>
        /// The fullscreen flag is ignored and the size changes at once, whereas Unity applies a new
        /// resolution only when the current frame finishes.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    public static class Application
    {
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; }

        /// <summary>
        /// StreamingAssets beside the built program.
        /// </summary>
        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");

        public static string temporaryCachePath => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "TestGirlTTS")).FullName;
    }

    /// <summary>
    /// Kept in $HOME/.config/unity3d/PlayerPrefs.json, read again whenever HOME points elsewhere or the player has quit.
    /// </summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;
        static string loadedPath;

        static string FilePath => Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? ".", ".config", "unity3d", "PlayerPrefs.json");

        static Dictionary<string, string> Values
        {
            get
            {
                if (values == null || loadedPath != FilePath)
                {
                    loadedPath = FilePath;
                    values = File.Exists(loadedPath)
                        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(loadedPath))
                        : new Dictionary<string, string>();
                }
                return values;
            }
        }

        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static string GetString(string key) => GetString(key, string.Empty);
        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out var value) ? value : defaultValue;

        public static float GetFloat(string key, float defaultValue) =>
            float.TryParse(GetString(key, null), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;

        public static int GetInt(string key, int defaultValue) =>
            int.TryParse(GetString(key, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;

        public static void SetString(string key, string value) => Values[key] = value;

        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Values, JsonUtility.Options));
        }

        internal static void Unload() => values = null;
    }

    /// <summary>
    /// Public fields by exact name; unknown keys are ignored and malformed JSON throws.
    /// </summary>
    public static class JsonUtility
    {
        internal static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        /// <summary>
        /// System.Text.Json also writes public properties, whereas Unity's JsonUtility writes only
        /// serializable fields, so property values appear in this stub's output.
        /// </summary>
        public static string ToJson(object value) => JsonSerializer.Serialize(value, value.GetType(), Options);
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Out.WriteLine(message);
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message, Object context) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }
}
