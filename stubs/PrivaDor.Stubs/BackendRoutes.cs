using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Mvc;

namespace PrivaDor.Stubs;

/// <summary>
/// Stand-in for the PrivaDor backend's routes, as the app's endpoint classes send and read them:
/// session keys and quotas, polish and translate, phone and Google sign-in, billing, referrals,
/// live rooms, history and the update feed.
/// </summary>
public static class BackendRoutes
{
    private record SessionRequest([property: JsonPropertyName("user_id")] string UserId, string Plan, string Mode);
    private record UsageRequest([property: JsonPropertyName("user_id")] string UserId, double Seconds, string Mode);
    private record TextRequest(string Text, string? UserId);
    private record TranslateRequest(string Text, [property: JsonPropertyName("target_lang")] string TargetLang);
    private record PhoneRequest(string Phone, string? Code);
    private record ClaimRequest(string UserId, string Code);
    private record LiveLine(string Speaker, string Text, string Lang);

    /// <summary>What a good referral claim is worth, in minutes per mode.</summary>
    private const int BonusMinutes = 10;

    public static void Map(WebApplication app)
    {
        var state = app.Services.GetRequiredService<StubState>();

        // ── Session keys and usage ──

        app.MapPost("/session", (SessionRequest req) =>
        {
            lock (state)
            {
                var account = state.AccountFor(req.UserId);
                if (req.UserId.StartsWith("anon_"))
                {
                    if (account.TotalSeconds >= StubState.AnonLimitSeconds)
                        return Results.Json(new { error = "login_required" }, statusCode: 403);
                }
                else if (account.Plan == "free" && account.ModeSeconds.GetValueOrDefault(req.Mode) >= StubState.FreeLimit(req.Mode))
                {
                    return Results.Json(new { totalSeconds = account.TotalSeconds, plan = "free" }, statusCode: 403);
                }
                var key = Token();
                state.SpeechKeys.Add(key);
                return Results.Json(new { key });
            }
        });

        app.MapPost("/usage", (UsageRequest req) =>
        {
            lock (state)
            {
                var account = state.AccountFor(req.UserId);
                account.TotalSeconds += req.Seconds;
                account.ModeSeconds[req.Mode] = account.ModeSeconds.GetValueOrDefault(req.Mode) + req.Seconds;
                return Results.Json(new { total_seconds = account.TotalSeconds, monthly_seconds = account.MonthlySeconds, plan = account.Plan });
            }
        });

        app.MapGet("/quota", (string userId) =>
        {
            lock (state)
            {
                var account = state.AccountFor(userId);
                bool anonymous = userId.StartsWith("anon_");
                return Results.Json(new
                {
                    totalSeconds = account.TotalSeconds,
                    monthlySeconds = account.MonthlySeconds,
                    modeSeconds = new
                    {
                        direct = account.ModeSeconds.GetValueOrDefault("direct"),
                        translate = account.ModeSeconds.GetValueOrDefault("translate"),
                        polish = account.ModeSeconds.GetValueOrDefault("polish"),
                    },
                    plan = account.Plan,
                    monthKey = account.MonthKey,
                    registered = !anonymous,
                    anonLimit = anonymous ? StubState.AnonLimitSeconds : (double?)null,
                    // Every stand-in account is on the free plan, which has no server-side remainder.
                    remainingSeconds = (double?)null,
                });
            }
        });

        // ── Text ──

        app.MapPost("/polish", (TextRequest req) => Results.Json(new { text = Polisher.Clean(req.Text, false) }));
        app.MapPost("/polish-plus", (TextRequest req) => Results.Json(new { text = Polisher.Clean(req.Text, true) }));

        app.MapPost("/translate", async (TranslateRequest req) =>
        {
            var pair = req.TargetLang switch { "es" => "eng-spa", "en" => "spa-eng", _ => null };
            string? text = pair == null ? null : await ProcessRunner.RunAsync("apertium", ["-u", pair], req.Text, CancellationToken.None);
            return Results.Json(new { text });
        });

        // ── Sign-in ──

        app.MapPost("/auth/send-code", (PhoneRequest req) =>
        {
            var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
            lock (state) state.PhoneCodes[req.Phone] = code;
            // The SMS stand-in: the code goes to the console.
            Console.WriteLine($"[sms] code for {req.Phone}: {code}");
            return Results.Json(new { success = true });
        });

        app.MapPost("/auth/phone-login", (PhoneRequest req) =>
        {
            lock (state)
            {
                if (!state.PhoneCodes.TryGetValue(req.Phone, out var code) || code != req.Code)
                    return Results.BadRequest(new { error = "invalid_code" });
                state.PhoneCodes.Remove(req.Phone);
                var userId = "phone_" + StubState.Hash(req.Phone);
                var masked = req.Phone.Length > 7 ? req.Phone[..3] + "****" + req.Phone[^4..] : req.Phone;
                return Results.Json(new { userId, phone = masked, plan = state.AccountFor(userId).Plan });
            }
        });

        app.MapGet("/auth/google", ([FromQuery(Name = "redirect_uri")] string redirectUri) => Results.Content($"""
            <html><body><h3>PrivaDor sign-in (stand-in for Google)</h3>
            <form method="get" action="/auth/google/done">
            <input type="hidden" name="redirect_uri" value="{WebUtility.HtmlEncode(redirectUri)}">
            <p>Email <input name="email"></p><p>Name <input name="name"></p><button>Sign in</button>
            </form></body></html>
            """, "text/html"));

        // Any email typed in is signed in unchecked, and both tokens are fresh random hex. Real
        // Google sign-in verifies the account first.
        app.MapGet("/auth/google/done", ([FromQuery(Name = "redirect_uri")] string redirectUri, string email, string? name) =>
            Results.Redirect(redirectUri + QueryString.Create(new Dictionary<string, string?>
            {
                ["email"] = email,
                ["name"] = name,
                ["access_token"] = Token(),
                ["refresh_token"] = Token(),
            })));

        // ── Billing: unpaid unless a test's own call paid the order ──

        app.MapGet("/order/{id}/status", (string id) =>
        {
            lock (state)
                return state.PaidOrders.TryGetValue(id, out var paid)
                    ? Results.Json(new { status = "paid", plan = paid.Plan, period = paid.Period })
                    : Results.Json(new { status = "pending", plan = "", period = "" });
        });

        // ── Referrals ──

        app.MapGet("/referral/stats", (HttpRequest http, string userId) =>
        {
            lock (state)
            {
                var code = state.ReferralCodeFor(userId);
                int count = state.ReferralClaims.Values.Count(c => c == code);
                int minutes = count * BonusMinutes;
                return Results.Json(new
                {
                    code,
                    link = $"{http.Scheme}://{http.Host}/r/{code}",
                    referralCount = count,
                    maxReferrals = StubState.MaxReferrals,
                    totalBonusMinutes = new { direct = minutes, polish = minutes, translate = minutes, listen = minutes },
                });
            }
        });

        app.MapPost("/referral/claim", (ClaimRequest req) =>
        {
            lock (state)
            {
                string? error = null;
                if (!state.ReferralOwners.TryGetValue(req.Code, out var owner)) error = "unknown_code";
                else if (owner == req.UserId) error = "own_code";
                else if (state.ReferralClaims.ContainsKey(req.UserId)) error = "already_claimed";
                else if (state.ReferralClaims.Values.Count(c => c == req.Code) >= StubState.MaxReferrals) error = "limit_reached";
                if (error != null)
                    return Results.Json(new { success = false, message = "", error });

                state.ReferralClaims[req.UserId] = req.Code;
                return Results.Json(new
                {
                    success = true,
                    bonus = new { direct = BonusMinutes, polish = BonusMinutes, translate = BonusMinutes, listen = BonusMinutes },
                    message = "Referral claimed",
                    error = "",
                });
            }
        });

        // ── Listen: live rooms and history ──

        app.MapPost("/live/{room}", (string room, LiveLine line) =>
        {
            lock (state)
            {
                if (!state.Rooms.TryGetValue(room, out var lines)) state.Rooms[room] = lines = new();
                lines.Add((line.Speaker, line.Text, line.Lang));
            }
            return Results.Ok();
        });

        app.MapGet("/live/{room}", (string room) =>
        {
            var page = new StringBuilder($"<html><body><h3>Room {WebUtility.HtmlEncode(room)}</h3>\n");
            lock (state)
                foreach (var (speaker, text, _) in state.Rooms.GetValueOrDefault(room) ?? [])
                    page.Append($"<p><b>{WebUtility.HtmlEncode(speaker)}</b>: {WebUtility.HtmlEncode(text)}</p>\n");
            return Results.Content(page.Append("</body></html>").ToString(), "text/html");
        });

        app.MapPost("/api/history", (Dictionary<string, JsonElement> entry) =>
        {
            lock (state) state.History.Add(entry);
            return Results.Json(new { ok = true });
        });

        // ── Update feed ──

        app.MapGet("/version/windows", (HttpRequest http) => Results.Json(new
        {
            version = state.Version,
            notes = $"PrivaDor {state.Version}",
            downloadUrl = $"{http.Scheme}://{http.Host}/download/PrivaDor-Setup.exe",
        }));
    }

    private static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
}
