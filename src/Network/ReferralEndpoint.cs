/*
 * Wraps three referral server calls in ApiClient and maps each JSON reply onto the records
 * declared here. Each call returns null when anything throws, so callers get either a parsed
 * response or null and no exception.
 */
using System;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace PrivaDor.Network;

/// <summary>
/// 推荐系统 API（需服务端对应接口）。
/// </summary>
public static class ReferralEndpoint
{
    public record CodeResponse(string Code, string Link, int ReferralCount, int MaxReferrals);

    public record ClaimRequest(string UserId, string Code);

    public record ClaimBonus(int Direct, int Polish, int Translate, int Listen);

    /// <summary>
    /// Success, Message and Error travel together, and Bonus splits the reward into the same four
    /// counts that BonusMinutes uses.
    /// </summary>
    public record ClaimResponse(bool Success, ClaimBonus Bonus, string Message, string Error);

    public record BonusMinutes(int Direct, int Polish, int Translate, int Listen);

    /// <summary>
    /// Repeats the CodeResponse fields and adds the summed bonus per category.
    /// </summary>
    public record StatsResponse(string Code, string Link, int ReferralCount, int MaxReferrals,
        BonusMinutes TotalBonusMinutes);

    public static async Task<CodeResponse?> GetCodeAsync(string userId)
    {
        try
        {
            return await ApiClient.GetAsync<CodeResponse>($"/referral/code?userId={userId}");
        }
        catch
        {
            // The bare catch turns any exception, whether transport or deserialization, into null,
            // so the cause is lost to the caller.
            return null;
        }
    }

    public static async Task<ClaimResponse?> ClaimAsync(string userId, string code)
    {
        try
        {
            // Unlike the two GET calls, the user id and code go in the POST body as a
            // ClaimRequest, not in the query string.
            return await ApiClient.PostAsync<ClaimResponse>("/referral/claim",
                new ClaimRequest(userId, code));
        }
        catch
        {
            return null;
        }
    }

    public static async Task<StatsResponse?> GetStatsAsync(string userId)
    {
        try
        {
            return await ApiClient.GetAsync<StatsResponse>($"/referral/stats?userId={userId}");
        }
        catch
        {
            return null;
        }
    }
}
