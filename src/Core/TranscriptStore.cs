/*
 * Keeps meeting transcripts in a SQLite file under the roaming AppData folder, through one
 * process-wide instance. The constructor creates the folder and table. Each operation opens its
 * own short-lived connection. Save turns the subtitles into speaker-tagged lines, inserts a row
 * and trims the table to the newest 500 rows. LoadAll returns rows newest first, and Delete
 * removes one row by id. UploadToCloud posts the same formatted text to the history API in the
 * background and discards any error.
 */
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;
using PrivaDor.Models;
using PrivaDor.Network;

namespace PrivaDor.Core;

public class TranscriptStore
{
    /// <summary>
    /// Built during static initialization, so the directory and table are created on first use of
    /// the class. An error there surfaces as a type initialization failure.
    /// </summary>
    public static readonly TranscriptStore Shared = new();

    private readonly string _dbPath;

    private TranscriptStore()
    {
        // Store in %APPDATA%\PrivaDor\
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string dir = Path.Combine(appData, "PrivaDor");
        // Does nothing if the folder already exists.
        Directory.CreateDirectory(dir);
        _dbPath = Path.Combine(dir, "transcripts.db");

        InitializeDatabase();
    }

    private void InitializeDatabase()
    {
        using var conn = new SqliteConnection($"Data Source={_dbPath}");
        conn.Open();
        using var cmd = conn.CreateCommand();
        // IF NOT EXISTS makes repeated startups harmless, but it never alters the columns of an
        // existing table.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS transcripts (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                date TEXT NOT NULL,
                duration REAL NOT NULL,
                subtitle_count INTEGER NOT NULL,
                content TEXT NOT NULL,
                created_at REAL NOT NULL
            );
            """;
        cmd.ExecuteNonQuery();
    }

    public void Save(DateTime date, TimeSpan duration, List<MeetingSubtitle> subtitles)
    {
        // An empty subtitle list writes nothing and skips the trim.
        if (subtitles.Count == 0) return;

        string content = FormatContent(subtitles);

        using var conn = new SqliteConnection($"Data Source={_dbPath}");
        conn.Open();
        using var cmd = conn.CreateCommand();
        // The round-trip "O" format keeps fractional seconds and the time zone marker, so
        // LoadAll's TryParse can recover the value.
        string dateStr = date.ToString("O");
        cmd.CommandText = "INSERT INTO transcripts (date, duration, subtitle_count, content, created_at) VALUES ($date, $dur, $count, $content, $ts)";
        cmd.Parameters.AddWithValue("$date", dateStr);
        cmd.Parameters.AddWithValue("$dur", duration.TotalSeconds);
        cmd.Parameters.AddWithValue("$count", subtitles.Count);
        cmd.Parameters.AddWithValue("$content", content);
        // created_at is written as Unix seconds but LoadAll never reads it back.
        cmd.Parameters.AddWithValue("$ts", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        cmd.ExecuteNonQuery();

        // Trim to 500 max
        using var trimCmd = conn.CreateCommand();
        // AUTOINCREMENT never reuses ids, so the highest ids are the newest rows. With 501 rows,
        // the row with the lowest id is deleted.
        trimCmd.CommandText = "DELETE FROM transcripts WHERE id NOT IN (SELECT id FROM transcripts ORDER BY id DESC LIMIT 500)";
        trimCmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Best-effort upload to cloud history (fire-and-forget).
    /// </summary>
    public void UploadToCloud(string userId, DateTime date, TimeSpan duration, List<MeetingSubtitle> subtitles)
    {
        if (subtitles.Count == 0) return;
        string content = FormatContent(subtitles);
        _ = Task.Run(async () =>
        {
            try
            {
                // A failed post is swallowed and not retried.
                await ApiClient.PostAsync<object>("/api/history", new
                {
                    userId,
                    type = "listen",
                    duration = duration.TotalSeconds,
                    content,
                    count = subtitles.Count,
                    date = date.ToString("O"),
                });
            }
            catch { }
        });
    }

    public List<SavedTranscript> LoadAll()
    {
        var result = new List<SavedTranscript>();
        using var conn = new SqliteConnection($"Data Source={_dbPath}");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, date, duration, subtitle_count, content, created_at FROM transcripts ORDER BY id DESC";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            string dateStr = reader.GetString(1);
            // A date that cannot be parsed is replaced with the current UTC time.
            DateTime date = DateTime.TryParse(dateStr, out var d) ? d : DateTime.UtcNow;
            result.Add(new SavedTranscript
            {
                Id = reader.GetInt32(0),
                Date = date,
                Duration = TimeSpan.FromSeconds(reader.GetDouble(2)),
                SubtitleCount = reader.GetInt32(3),
                Content = reader.GetString(4),
            });
        }
        return result;
    }

    public void Delete(int id)
    {
        using var conn = new SqliteConnection($"Data Source={_dbPath}");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM transcripts WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    private static string FormatContent(List<MeetingSubtitle> subtitles)
    {
        // A speaker "A" with original "hola" and translation "hello" gives "[A] hello (hola)".
        // Without a translation it gives "[A] hola". Lines are joined with '\n'.
        return string.Join("\n", subtitles.Select(sub =>
        {
            string text = sub.TranslatedText ?? sub.OriginalText;
            string suffix = sub.TranslatedText != null ? $" ({sub.OriginalText})" : "";
            return $"[{sub.Speaker}] {text}{suffix}";
        }));
    }
}

/// <summary>
/// Read model for one stored row. created_at is not mapped.
/// </summary>
public class SavedTranscript
{
    public int Id { get; set; }
    public DateTime Date { get; set; }
    public TimeSpan Duration { get; set; }
    public int SubtitleCount { get; set; }
    public string Content { get; set; } = "";
}
