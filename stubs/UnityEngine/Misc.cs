// Stand-in for Unity's application services, written for the skate game: Application, Screen,
// Debug, PlayerPrefs (a file in the SKATE_DATA folder), Resources (files in the Resources folder
// beside the running program) and TextAsset.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    public static class Application
    {
        /// <summary>
        /// The version is fixed at "1.0" in this stub, where Unity returns the version set for the
        /// built project.
        /// </summary>
        public static string version => "1.0";
        public static bool isPlaying => true;
        /// <summary>
        /// This is always true in this stub, whereas Unity reports whether the player window
        /// currently has focus.
        /// </summary>
        public static bool isFocused => true;
        public static int targetFrameRate { get; set; } = -1;

        static string _madeDir;

        /// <summary>The SKATE_DATA folder, or a folder in the user's home when it is unset.</summary>
        public static string persistentDataPath
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("SKATE_DATA");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".skate-game");
                // Made once per folder: settings are read on every GUI pass.
                if (dir != _madeDir) { Directory.CreateDirectory(dir); _madeDir = dir; }
                return dir;
            }
        }

        public static void Quit()
        {
            PlayerPrefs.Save();
            Engine.QuitRequested = true;
        }

        public static void OpenURL(string url)
        {
            // No browser is opened in this stub: the link is only recorded in Engine.OpenedUrls
            // and printed, while Unity hands it to the system to open.
            Engine.OpenedUrls.Add(url);
            Console.WriteLine("open-url: " + url);
        }
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1280 by 720 in this stub, whereas Unity reports the current size of
        /// the window or display in pixels.
        /// </summary>
        public static int width => 1280;
        public static int height => 720;
        public static int sleepTimeout { get; set; }
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    /// <summary>Settings in a small JSON file in Application.persistentDataPath.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, string> _values;
        static string _file;

        static Dictionary<string, string> Values
        {
            get
            {
                // A new data folder (each test has its own) starts from what that folder holds.
                string file = Path.Combine(Application.persistentDataPath, "prefs.json");
                if (_values == null || file != _file)
                {
                    _file = file;
                    _values = File.Exists(file)
                        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file))
                        : new Dictionary<string, string>();
                }
                return _values;
            }
        }

        static string Get(string key, string prefix) =>
            Values.TryGetValue(key, out var v) && v.StartsWith(prefix) ? v.Substring(prefix.Length) : null;

        public static int GetInt(string key, int fallback = 0) => Get(key, "i:") is string s ? int.Parse(s) : fallback;
        public static float GetFloat(string key, float fallback = 0f) =>
            Get(key, "f:") is string s ? float.Parse(s, System.Globalization.CultureInfo.InvariantCulture) : fallback;
        public static string GetString(string key, string fallback = "") => Get(key, "s:") ?? fallback;

        public static void SetInt(string key, int v) => Values[key] = "i:" + v;
        public static void SetFloat(string key, float v) => Values[key] = "f:" + v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        public static void SetString(string key, string v) => Values[key] = "s:" + v;

        public static void Save()
        {
            var values = Values;
            File.WriteAllText(_file, JsonSerializer.Serialize(values));
        }
    }

    public class TextAsset : Object
    {
        public string text { get; }
        public TextAsset(string text) { this.text = text; }
    }

    /// <summary>Loads files from the Resources folder beside the program: text as TextAsset, .wav as AudioClip.</summary>
    public static class Resources
    {
        static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object
        {
            string dir = Path.Combine(Root, Path.GetDirectoryName(path) ?? "");
            if (!Directory.Exists(dir)) return null;
            foreach (var f in Directory.GetFiles(dir, Path.GetFileName(path) + ".*").OrderBy(f => f))
                if (LoadFile(f, typeof(T)) is T t) return t;
            return null;
        }

        public static T[] LoadAll<T>(string folder) where T : Object
        {
            string dir = Path.Combine(Root, folder);
            if (!Directory.Exists(dir)) return new T[0];
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f)
                .Select(f => LoadFile(f, typeof(T))).OfType<T>().ToArray();
        }

        static Object LoadFile(string file, Type type)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            Object o = null;
            if (ext == ".wav" && type.IsAssignableFrom(typeof(AudioClip))) o = AudioClip.FromWav(File.ReadAllBytes(file));
            else if ((ext == ".txt" || ext == ".html" || ext == ".json" || ext == ".bytes") && type.IsAssignableFrom(typeof(TextAsset)))
                o = new TextAsset(File.ReadAllText(file));
            if (o != null) o.name = Path.GetFileNameWithoutExtension(file);
            return o;
        }
    }
}
