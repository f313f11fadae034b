/*
 * Looks up UI strings in JSON resources embedded in the assembly, one flat key-to-string map per
 * locale. The static constructor loads English as a permanent fallback and picks a start locale
 * from the current UI culture. SetLocale swaps the active map, and T tries the active map, then
 * English, then returns the key itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace PrivaDor.Utilities;

public static class I18n
{
    private static Dictionary<string, string> _strings = new();
    private static Dictionary<string, string> _fallback = new();
    private static string _currentLocale = "en";

    private static readonly string[] SupportedLocales = new[]
    {
        "en", "zh-Hans", "zh-Hant", "ja",
        "th", "vi", "id", "ms", "fil",
        "ar", "ur", "ru"
    };

    static I18n()
    {
        _fallback = LoadLocale("en");
        var ui = ResolveLocale(CultureInfo.CurrentUICulture);
        SetLocale(ui);
    }

    public static string T(string key)
    {
        if (_strings.TryGetValue(key, out var val)) return val;
        if (_fallback.TryGetValue(key, out var fb)) return fb;
        return key;
    }

    public static string Get(string key) => T(key);

    public static string CurrentLocale => _currentLocale;

    public static void SetLocale(string locale)
    {
        _currentLocale = locale;
        // For "en" the active map is the fallback instance itself, so it is not loaded twice; a
        // locale with no resource gives an empty map, making every lookup fall through to English.
        _strings = locale == "en" ? _fallback : LoadLocale(locale);
    }

    public static string[] GetSupportedLocales() => SupportedLocales;

    /// <summary>Resolve a .NET CultureInfo to the closest supported locale.</summary>
    private static string ResolveLocale(CultureInfo culture)
    {
        // Climbs from the specific culture up its parent chain until the invariant culture. For
        // example, "zh-TW" takes the Chinese branch and returns "zh-Hant", while "ja-JP" fails the
        // exact match but returns "ja" through its two-letter code.
        for (var c = culture; c != CultureInfo.InvariantCulture; c = c.Parent)
        {
            var name = c.Name;

            // Exact match
            if (Array.Exists(SupportedLocales, l => l == name))
                return name;

            // Chinese Simplified / Traditional
            if (name.StartsWith("zh"))
            {
                if (name.Contains("TW") || name.Contains("HK") || name.Contains("Hant"))
                    return "zh-Hant";
                return "zh-Hans";
            }

            // Two-letter ISO code match (ja, th, etc.)
            var iso = c.TwoLetterISOLanguageName;
            if (Array.Exists(SupportedLocales, l => l == iso))
                return iso;

            // Filipino: .NET may report "tl" or "fil"
            if (iso == "fil" || iso == "tl")
                return "fil";
        }

        return "en";
    }

    private static Dictionary<string, string> LoadLocale(string locale)
    {
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            var resourceName = $"PrivaDor.Resources.i18n.{locale}.json";
            using var stream = asm.GetManifestResourceStream(resourceName);
            // A missing resource, unreadable JSON or any exception all yield an empty map instead
            // of throwing out of the static constructor.
            if (stream == null) return new();
            using var reader = new StreamReader(stream);
            var json = reader.ReadToEnd();
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new();
        }
        catch
        {
            return new();
        }
    }
}
