/*
 * Fetches a JSON version document and reports an update only when the published version is
 * strictly newer than this assembly's. The endpoint comes from the updateUrl setting when one is
 * set. Any network, timeout or parse failure yields null, which callers treat as no update.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace PrivaDor.Utilities;

public static class AutoUpdater
{
    /// <summary>
    /// Read on every check, so a changed updateUrl setting takes effect without a restart.
    /// </summary>
    private static string VersionCheckUrl => AppSettings.Get("updateUrl", "https://updates.example/version/windows")!;
    private static readonly HttpClient Http = new();

    static AutoUpdater()
    {
        Http.DefaultRequestHeaders.Add("User-Agent", "PrivaDor-Windows");
        // Requests time out after 10 s; the resulting exception is caught in CheckAsync.
        Http.Timeout = TimeSpan.FromSeconds(10);
    }

    public static string CurrentVersion =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

    public static async Task<UpdateInfo?> CheckAsync()
    {
        try
        {
            var resp = await Http.GetFromJsonAsync<VersionResponse>(VersionCheckUrl);
            if (resp == null || string.IsNullOrEmpty(resp.Version)) return null;
            if (!IsNewer(resp.Version, CurrentVersion)) return null;
            return new UpdateInfo
            {
                Version = resp.Version,
                ReleaseNotes = resp.Notes ?? "",
                DownloadUrl = resp.DownloadUrl ?? "https://updates.example/download/PrivaDor-Setup.exe",
                HtmlUrl = resp.DownloadUrl ?? "https://updates.example/download/PrivaDor-Setup.exe",
            };
        }
        catch { return null; }
    }

    public static void OpenDownloadPage(string url)
    {
        if (!string.IsNullOrEmpty(url))
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
    }

    private static bool IsNewer(string latest, string current)
    {
        // Both strings must parse as System.Version and compare numerically, so "2.10.0" is newer
        // than "2.9.0"; a value such as "v2.1" fails to parse and returns false.
        return Version.TryParse(latest, out var l) && Version.TryParse(current, out var c) && l > c;
    }

    public class UpdateInfo
    {
        public string Version { get; set; } = "";
        public string ReleaseNotes { get; set; } = "";
        public string DownloadUrl { get; set; } = "";
        public string HtmlUrl { get; set; } = "";
    }

    private class VersionResponse
    {
        /// <summary>
        /// Maps the lowercase JSON property names onto these properties.
        /// </summary>
        [JsonPropertyName("version")]
        public string? Version { get; set; }
        [JsonPropertyName("notes")]
        public string? Notes { get; set; }
        [JsonPropertyName("downloadUrl")]
        public string? DownloadUrl { get; set; }
    }
}
