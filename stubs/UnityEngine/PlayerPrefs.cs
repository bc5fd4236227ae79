// Stand-in for Unity's PlayerPrefs: small keyed values kept in a JSON file under
// Application.persistentDataPath, written by Save() and on quit.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    public class PlayerPrefs
    {
        static Dictionary<string, object> s_values = new Dictionary<string, object>();

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        internal static void Load()
        {
            s_values = new Dictionary<string, object>();
            if (!File.Exists(FilePath))
            {
                return;
            }
            try
            {
                var stored = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath));
                if (stored != null)
                {
                    s_values = stored;
                }
            }
            catch (JsonException e)
            {
                Debug.LogWarning("PlayerPrefs file unreadable, starting empty: " + e.Message);
            }
        }

        public static void Save()
        {
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(s_values, Formatting.Indented));
        }

        public static void SetInt(string key, int value) => s_values[key] = (long)value;

        public static int GetInt(string key, int defaultValue)
        {
            // Unlike Unity, ints are held here as long, the type Json.NET gives whole numbers read
            // back from the file, so fresh and loaded values both pass this test.
            return s_values.TryGetValue(key, out var v) && v is long l ? (int)l : defaultValue;
        }

        public static void SetString(string key, string value) => s_values[key] = value;

        public static string GetString(string key, string defaultValue)
        {
            return s_values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        }
    }
}
