/*
 * Keeps a flat string-to-string settings map in memory and mirrors it to settings.json in a
 * PrivaDor folder under the user's ApplicationData directory. The static constructor creates the
 * folder and loads the file once. After that, every Set or Remove rewrites the whole file, while
 * reads never touch disk.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace PrivaDor.Utilities;

public static class AppSettings
{
    private static readonly string FilePath;
    /// <summary>
    /// Replaced wholesale by Load; a missing, unreadable or invalid file leaves it empty.
    /// </summary>
    private static ConcurrentDictionary<string, string> _data = new();
    /// <summary>
    /// Serializes file writes only; map updates and reads happen outside this lock.
    /// </summary>
    private static readonly object _saveLock = new();

    static AppSettings()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PrivaDor");
        Directory.CreateDirectory(folder);
        FilePath = Path.Combine(folder, "settings.json");
        Load();
    }

    public static string? Get(string key) => _data.GetValueOrDefault(key);
    public static string? Get(string key, string defaultValue) => _data.GetValueOrDefault(key, defaultValue);
    /// <summary>
    /// Returns defaultValue when the key is missing or its value does not parse as "True" or
    /// "False" (case-insensitive).
    /// </summary>
    public static bool GetBool(string key, bool defaultValue = false) =>
        _data.TryGetValue(key, out var v) && bool.TryParse(v, out var b) ? b : defaultValue;

    public static void Set(string key, string value)
    {
        _data[key] = value;
        Save();
    }

    /// <summary>
    /// bool.ToString gives "True" or "False", which GetBool parses back.
    /// </summary>
    public static void SetBool(string key, bool value) => Set(key, value.ToString());

    public static void Remove(string key)
    {
        _data.TryRemove(key, out _);
        Save();
    }

    private static void Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var json = File.ReadAllText(FilePath);
                var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                // A JSON literal null deserializes to null and leaves the map empty.
                if (dict != null) _data = new ConcurrentDictionary<string, string>(dict);
            }
        }
        catch { _data = new ConcurrentDictionary<string, string>(); }
    }

    private static void Save()
    {
        lock (_saveLock)
        {
            try
            {
                // Copies the concurrent map into a plain Dictionary before serializing.
                var json = JsonSerializer.Serialize(_data.ToDictionary(k => k.Key, v => v.Value),
                    new JsonSerializerOptions { WriteIndented = true });
                // Write failures are ignored; the new value stays in memory until the next
                // successful save.
                File.WriteAllText(FilePath, json);
            }
            catch { }
        }
    }
}
