/*
 * Fetches a user's quota by calling ApiClient.GetAsync for a Response at the quota path under
 * ApiClient.BaseUrl, with the escaped user id as the query.
 */
using System;
using System.Threading.Tasks;

namespace PrivaDor.Network;

public static class QuotaEndpoint
{
    /// <summary>
    /// Escaping keeps ids containing &amp;, = or spaces from breaking the query string; a null
    /// userId makes EscapeDataString throw ArgumentNullException before any request.
    /// </summary>
    public static async Task<Response> FetchAsync(string userId) =>
        await ApiClient.GetAsync<Response>(ApiClient.BaseUrl + "/quota?userId=" + Uri.EscapeDataString(userId));

    /// <summary>
    /// The last three fields default to null, so code that constructs a Response may omit them.
    /// </summary>
    public record Response(
        double TotalSeconds,
        double MonthlySeconds,
        ModeSecondsDto ModeSeconds,
        string Plan,
        string MonthKey,
        bool? Registered = null,
        double? AnonLimit = null,
        double? RemainingSeconds = null);

    public record ModeSecondsDto(double Direct, double Translate, double Polish);
}
