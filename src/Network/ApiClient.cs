/*
 * Sends JSON requests to a backend whose base address is read from settings on every call, all
 * through one shared HttpClient. PostAsync turns a 403 response into a login-required or quota
 * exception when the body can be parsed, and otherwise returns the deserialized response. GetAsync
 * also accepts absolute URLs. PostFireAndForget starts a POST on the thread pool and drops any
 * error.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using PrivaDor.Utilities;

namespace PrivaDor.Network;

/// <summary>
/// 返回 403 但 body 里仍带有 {totalSeconds, plan} 的配额时抛出。
/// </summary>
public class QuotaExceededException : Exception
{
    public double TotalSeconds { get; }
    public string Plan { get; }

    public QuotaExceededException(double totalSeconds, string plan)
        : base("You've used all your minutes. Upgrade your plan for more.")
    {
        TotalSeconds = totalSeconds;
        Plan = plan;
    }
}

/// <summary>返回 403 且需要登录时抛出。</summary>
public class LoginRequiredException : Exception
{
    public LoginRequiredException() : base("Login required to continue.") { }
}

public static class ApiClient
{
    /// <summary>Read at each call, so that a setting made after start counts.</summary>
    public static string BaseUrl => AppSettings.Get("apiBaseUrl", "https://api.dictation-service.example")!;
    /// <summary>
    /// One client serves every call in this class, including fire-and-forget posts, so the
    /// 30-second timeout applies to all of them.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    /// <summary>
    /// Camel case is used both for serializing request bodies and for reading responses, so a
    /// property named TotalSeconds matches the JSON key totalSeconds.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static async Task<T> PostAsync<T>(string path, object body)
    {
        var url = BaseUrl + path;
        var resp = await Http.PostAsJsonAsync(url, body, JsonOpts);

        // A 403 is handled before EnsureSuccessStatusCode so that its body can still be read and
        // classified.
        if (resp.StatusCode == HttpStatusCode.Forbidden)
        {
            var bodyText = await resp.Content.ReadAsStringAsync();
            try
            {
                // The error "login_required" takes priority. Any other body that parses becomes a
                // quota exception, with the plan defaulting to "free" and TotalSeconds to 0 when
                // they are missing.
                var fb = JsonSerializer.Deserialize<ForbiddenResponse>(bodyText, JsonOpts);
                if (fb?.Error == "login_required")
                    throw new LoginRequiredException();
                if (fb != null)
                    throw new QuotaExceededException(fb.TotalSeconds, fb.Plan ?? "free");
            }
            catch (JsonException) { }
            // Reached when the body is not valid JSON or deserializes to null. The exceptions
            // thrown above are not JsonException, so they pass through the catch.
            throw new HttpRequestException("Forbidden", null, HttpStatusCode.Forbidden);
        }

        // Any other non-success status throws HttpRequestException here.
        resp.EnsureSuccessStatusCode();
        var result = await resp.Content.ReadFromJsonAsync<T>(JsonOpts);
        // A literal JSON null body deserializes to null and becomes InvalidOperationException.
        return result ?? throw new InvalidOperationException("Empty response");
    }

    /// GET 任意端点（含外部 URL）
    public static async Task<T> GetAsync<T>(string path)
    {
        // A path starting with "http", which covers "https", is used as is. Otherwise it is
        // appended, so "/order/7/status" becomes BaseUrl + "/order/7/status".
        var url = path.StartsWith("http") ? path : BaseUrl + path;
        var resp = await Http.GetAsync(url);
        resp.EnsureSuccessStatusCode();
        var result = await resp.Content.ReadFromJsonAsync<T>(JsonOpts);
        return result ?? throw new InvalidOperationException("Empty response");
    }

    /// 发射即忘记 POST，失败静默。
    public static void PostFireAndForget(string path, object body)
    {
        // Returns at once. BaseUrl is read and the body serialized later on the pool thread, and
        // the caller never learns whether the post succeeded.
        _ = Task.Run(async () =>
        {
            try { await Http.PostAsJsonAsync(BaseUrl + path, body, JsonOpts); } catch { }
        });
    }

    /// <summary>
    /// Keys missing from the JSON leave TotalSeconds at 0 and the nullable fields at null.
    /// </summary>
    private record ForbiddenResponse(string? Error, bool? Registered, double TotalSeconds, string? Plan);
}
