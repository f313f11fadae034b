using System.Globalization;
using System.Windows.Input;

namespace PrivaDor.Models;

/// <summary>
/// Short is a display tag and need not equal Code upper-cased, e.g. "tl" shows as "FIL".
/// </summary>
public record Language(string Code, string Name, string Short)
{
    /// <summary>
    /// Order here is the order targets are offered in.
    /// </summary>
    public static readonly Language[] SupportedTargets =
    [
        new("en", "English", "EN"),
        new("zh", "中文", "ZH"),
        new("th", "ไทย", "TH"),
        new("vi", "Tiếng Việt", "VI"),
        new("id", "Bahasa Indonesia", "ID"),
        new("ms", "Bahasa Melayu", "MS"),
        new("tl", "Filipino", "FIL"),
        new("ar", "العربية", "AR"),
        new("ur", "اردو", "UR"),
        new("es", "Español", "ES"),
        new("ja", "日本語", "JA"),
        new("ko", "한국어", "KO"),
        new("fr", "Français", "FR"),
        new("de", "Deutsch", "DE"),
        new("pt", "Português", "PT"),
        new("ru", "Русский", "RU"),
        new("hi", "हिन्दी", "HI"),
    ];

    /// <summary>
    /// Collect recognition hints from the OS's UI culture chain and enabled input
    /// languages, reduced to 2-letter ISO-639-1 codes.
    /// Always appends "en" as a fallback.
    /// </summary>
    public static string[] SystemLanguageHints
    {
        get
        {
            // A set, so a language reached through both the culture chain and the input languages
            // appears once.
            var hints = new HashSet<string>();

            // Walk the full parent chain of CurrentUICulture (e.g. th-TH → th) up to the invariant culture.
            for (var c = CultureInfo.CurrentUICulture; !ReferenceEquals(c, CultureInfo.InvariantCulture); c = c.Parent)
            {
                var two = c.TwoLetterISOLanguageName;
                if (!string.IsNullOrEmpty(two)) hints.Add(two);
            }

            foreach (var obj in System.Windows.Input.InputLanguageManager.Current.AvailableInputLanguages)
            {
                // Non-CultureInfo entries are ignored rather than failing the whole list.
                if (obj is CultureInfo c) hints.Add(c.TwoLetterISOLanguageName);
            }

            // Added last but sets keep no order, so callers must not rely on "en" being at the
            // end.
            hints.Add("en");
            return [.. hints];
        }
    }
}
