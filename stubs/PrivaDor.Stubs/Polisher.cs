using System.Text.RegularExpressions;

namespace PrivaDor.Stubs;

/// <summary>
/// Stand-in for the backend's language model, which no local package can be: a deterministic
/// clean-up of the dictated text.
/// </summary>
public static class Polisher
{
    private static readonly HashSet<string> Fillers = ["um", "uh", "er", "erm"];

    public static string Clean(string text, bool everySentence)
    {
        var words = new List<string>();
        string previous = "";
        foreach (var word in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            var bare = word.Trim(',', '.', '!', '?', ';').ToLowerInvariant();
            if (Fillers.Contains(bare) || bare == previous) continue;
            words.Add(word);
            previous = bare;
        }
        if (words.Count == 0) return "";

        var result = string.Join(' ', words);
        if (everySentence)
            result = Regex.Replace(result, @"([.!?]\s+)(\p{Ll})", m => m.Groups[1].Value + m.Groups[2].Value.ToUpperInvariant());
        result = char.ToUpperInvariant(result[0]) + result[1..];
        if (!".!?".Contains(result[^1])) result += ".";
        // The app joins polished pieces as they are, so a piece that began with a space keeps one.
        return char.IsWhiteSpace(text[0]) ? " " + result : result;
    }
}
