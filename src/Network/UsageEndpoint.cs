/*
 * Reports seconds of use for a user and transcription mode to the backend's /usage route and
 * returns the server's usage figures without changes.
 */
using System.Text.Json.Serialization;

namespace PrivaDor.Network;

public static class UsageEndpoint
{
    public static async Task<Response> ReportAsync(string userId, double seconds, TranscriptionMode mode)
    {
        var request = new Request(
            UserId: userId,
            Seconds: seconds,
            Mode: mode.RawValue()
        );
        return await ApiClient.PostAsync<Response>("/usage", request);
    }

    private record Request(
        [property: JsonPropertyName("user_id")] string UserId,
        [property: JsonPropertyName("seconds")] double Seconds,
        [property: JsonPropertyName("mode")] string Mode
    );

    /// <summary>
    /// Public, unlike the request, because callers receive it; the JSON fields total_seconds,
    /// monthly_seconds and plan map onto these three properties.
    /// </summary>
    public record Response(
        [property: JsonPropertyName("total_seconds")] double TotalSeconds,
        [property: JsonPropertyName("monthly_seconds")] double MonthlySeconds,
        [property: JsonPropertyName("plan")] string Plan
    );
}
