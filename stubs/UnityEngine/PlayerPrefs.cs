// Stands in for Unity's PlayerPrefs: a key/value store kept in a file under persistentDataPath.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine;

public static class PlayerPrefs
{
    private static Dictionary<string, object> _values;
    private static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.json");

    private static Dictionary<string, object> Values
    {
        get
        {
            if (_values != null) return _values;
            _values = new Dictionary<string, object>();
            if (File.Exists(FilePath))
            {
                foreach (var kv in JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath)))
                    _values[kv.Key] = kv.Value is double d ? (float)d : kv.Value is long l ? (int)l : kv.Value;
            }
            return _values;
        }
    }

    public static bool HasKey(string key) => Values.ContainsKey(key);
    public static void SetInt(string key, int value) => Values[key] = value;
    public static void SetFloat(string key, float value) => Values[key] = value;
    public static void SetString(string key, string value) => Values[key] = value;
    public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
    public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
    public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;

    /// <summary>
    /// Values reach the file only when Save is called. Unity also writes them to disk when the
    /// application quits.
    /// </summary>
    public static void Save()
    {
        if (_values == null) return;
        Directory.CreateDirectory(Application.persistentDataPath);
        // Floats are written with a decimal point so that they read back as floats.
        var w = new StringWriter(CultureInfo.InvariantCulture);
        using (var j = new JsonTextWriter(w) { Formatting = Formatting.Indented, FloatFormatHandling = FloatFormatHandling.DefaultValue })
        {
            j.WriteStartObject();
            foreach (var kv in _values)
            {
                j.WritePropertyName(kv.Key);
                if (kv.Value is float f) j.WriteRawValue(f.ToString("0.0#######", CultureInfo.InvariantCulture));
                else j.WriteValue(kv.Value);
            }
            j.WriteEndObject();
        }
        File.WriteAllText(FilePath, w.ToString());
    }
}
