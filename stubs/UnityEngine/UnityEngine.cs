// A plain stand-in for the Unity engine, the host that calls this library; the engine is not
// rebuilt. It holds only the members that src/ calls, so that the library runs outside Unity. The
// tests and the example play the engine's part by setting Application.isPlaying and dataPath.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public class Object
    {
    }

    public class TextAsset : Object
    {
        public TextAsset(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public byte[] bytes { get; }
    }

    public static class Application
    {
        public static bool isPlaying { get; set; }
        public static string dataPath { get; set; } = Directory.GetCurrentDirectory();
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine(message);
        }
    }

    public static class Resources
    {
        public static Object Load(string path)
        {
            var file = Path.Combine(Application.dataPath, "Resources", path);
            return File.Exists(file) ? new TextAsset(File.ReadAllBytes(file)) : null;
        }
    }

    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, string> Values = new Dictionary<string, string>();

        public static bool HasKey(string key)
        {
            return Values.ContainsKey(key);
        }

        public static string GetString(string key)
        {
            return Values.TryGetValue(key, out var value) ? value : string.Empty;
        }

        public static void SetString(string key, string value)
        {
            Values[key] = value;
        }
    }
}
