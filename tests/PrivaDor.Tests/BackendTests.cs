using System.Net.Http;
using PrivaDor.Network;
using PrivaDor.Utilities;

namespace PrivaDor.Tests;

/// <summary>The app's endpoint classes against the backend stand-in.</summary>
public class BackendTests
{
    [Fact]
    public async Task PolishAndPolishPlusCleanUpTheText()
    {
        await TestSetup.Stub();
        // The expected text matches Polisher.Clean. "um" is a filler, the second "so" repeats the
        // word before it, the first letter is capitalised and a period is added.
        Assert.Equal("So I think we should go.", await PolishEndpoint.PolishAsync("um so so I think we should go", "user_p"));
        // This matches Clean with every sentence capitalised. "uh" is dropped, and "we" after ". "
        // becomes "We".
        Assert.Equal("Yes. We go now.", await PolishPlusEndpoint.PolishAsync("yes. we uh go now", "user_p"));
    }

    [Fact]
    public async Task TranslateToSpanishAndKeepTheTextForATargetWithNoTranslation()
    {
        await TestSetup.Stub();
        Assert.Contains("Hola", await TranslateEndpoint.TranslateAsync("hello world", "es", "user_t"), StringComparison.OrdinalIgnoreCase);
        // For "fr" the text comes back unchanged, not as an error.
        Assert.Equal("hello world", await TranslateEndpoint.TranslateAsync("hello world", "fr", "user_t"));
    }

    [Fact]
    public async Task SessionKeyThenUsageReportShowsInTheQuota()
    {
        await TestSetup.Stub();
        var key = await SessionEndpoint.GetKeyAsync("user_usage", UserPlan.Free, TranscriptionMode.Polish);
        Assert.False(string.IsNullOrEmpty(key));

        var usage = await UsageEndpoint.ReportAsync("user_usage", 42.5, TranscriptionMode.Polish);
        Assert.Equal(42.5, usage.TotalSeconds);

        var quota = await QuotaEndpoint.FetchAsync("user_usage");
        Assert.Equal(42.5, quota.ModeSeconds.Polish);
        // Only Polish was used, so the monthly total is the Polish seconds alone. StubState sums
        // the per-mode seconds to get it.
        Assert.Equal(42.5, quota.MonthlySeconds);
        Assert.Equal(UserPlan.Free, UserPlanExtensions.FromRawValue(quota.Plan));
        // Account.RollMonth stamps the current UTC year and month.
        Assert.Equal(DateTime.UtcNow.ToString("yyyy-MM"), quota.MonthKey);
    }

    [Fact]
    public async Task ExhaustedQuotasRefuseASessionKey()
    {
        await TestSetup.Stub();
        // 300 s equals StubState.AnonLimitSeconds. For this user the refusal is
        // LoginRequiredException, not a quota error.
        await UsageEndpoint.ReportAsync("anon_spent", 300, TranscriptionMode.Direct);
        await Assert.ThrowsAsync<LoginRequiredException>(
            () => SessionEndpoint.GetKeyAsync("anon_spent", UserPlan.Free, TranscriptionMode.Direct));

        // 300 s is the free limit for translate in StubState.FreeLimit, so the free plan is
        // exhausted for Translate.
        await UsageEndpoint.ReportAsync("user_spent", 300, TranscriptionMode.Translate);
        var refused = await Assert.ThrowsAsync<QuotaExceededException>(
            () => SessionEndpoint.GetKeyAsync("user_spent", UserPlan.Free, TranscriptionMode.Translate));
        // The refusal carries the usage and the plan, so the app can report them.
        Assert.Equal(300, refused.TotalSeconds);
        Assert.Equal("free", refused.Plan);
    }

    [Fact]
    public async Task PhoneSignInTakesTheSentCodeOnly()
    {
        var (_, state) = await TestSetup.Stub();
        Assert.True(await PhoneAuthEndpoint.SendCodeAsync("13812345678"));
        var code = state.CodeFor("13812345678")!;

        // The wrong code is chosen so that it always differs from the one actually sent.
        var wrong = code == "000000" ? "111111" : "000000";
        await Assert.ThrowsAsync<HttpRequestException>(() => PhoneAuthEndpoint.VerifyAsync("13812345678", wrong));

        var account = await PhoneAuthEndpoint.VerifyAsync("13812345678", code);
        // The phone number comes back masked, with the middle four digits hidden.
        Assert.Equal("138****5678", account.Phone);
        Assert.Equal("free", account.Plan);
        Assert.False(string.IsNullOrEmpty(account.UserId));
    }

    [Fact]
    public async Task OrderStaysPendingUntilPaid()
    {
        var (_, state) = await TestSetup.Stub();
        // An order that no call has marked paid reads as pending.
        Assert.Equal("pending", (await OrderEndpoint.CheckStatusAsync("order-1")).Status);

        state.MarkOrderPaid("order-1", "basic", "month");
        var paid = await OrderEndpoint.CheckStatusAsync("order-1");
        Assert.Equal("paid", paid.Status);
        Assert.Equal("basic", paid.Plan);
    }

    [Fact]
    public async Task ReferralClaimShowsInTheOwnersStats()
    {
        await TestSetup.Stub();
        var before = await ReferralEndpoint.GetStatsAsync("user_owner");
        Assert.Equal(0, before!.ReferralCount);

        // A second user claims the code that the owner's stats returned.
        var claim = await ReferralEndpoint.ClaimAsync("user_friend", before.Code);
        Assert.True(claim!.Success);

        var after = await ReferralEndpoint.GetStatsAsync("user_owner");
        Assert.Equal(1, after!.ReferralCount);
        // 20 is StubState.MaxReferrals.
        Assert.Equal(20, after.MaxReferrals);
    }

    [Fact]
    public async Task UpdateIsOfferedOnlyForANewerVersion()
    {
        var (_, state) = await TestSetup.Stub();
        // The update feed reads the Version of the shared state, so changing it after the server
        // starts takes effect on the next check.
        state.Version = "9.9.9";
        Assert.Equal("9.9.9", (await AutoUpdater.CheckAsync())?.Version);

        // When the offered version equals the running one, no update is offered.
        state.Version = AutoUpdater.CurrentVersion;
        Assert.Null(await AutoUpdater.CheckAsync());
    }
}
