/*
 * Checks how UserQuota decides remaining seconds and whether recording may start, plus the
 * conversions and labels for plans and modes. The free-plan figures imply a separate allowance per
 * mode, with the remaining time held at zero once use reaches the limit. The anonymous case turns
 * on TotalSeconds against AnonLimit. A paid plan is stopped only by the server's remaining figure.
 */
using PrivaDor.Core;
using PrivaDor.Utilities;

namespace PrivaDor.Tests;

public class StateTests
{
    [Fact]
    public void FreePlanHasItsOwnAllowancePerModeAndNeverGoesBelowZero()
    {
        var quota = new UserQuota
        {
            Plan = UserPlan.Free,
            ModeSeconds = new ModeSeconds { Direct = 4000, Polish = 590, Translate = 300 },
        };

        // 590 seconds used leaving 10 implies a 600-second Polish allowance; Direct at 4000
        // reports 0 rather than a negative number.
        Assert.Equal(0, quota.RemainingSeconds(TranscriptionMode.Direct));
        Assert.Equal(10, quota.RemainingSeconds(TranscriptionMode.Polish));
        Assert.True(quota.CanRecord(TranscriptionMode.Polish));
        // 300 seconds of Translate already reaches its allowance, so recording in that mode is
        // refused.
        Assert.False(quota.CanRecord(TranscriptionMode.Translate));
        Assert.False(quota.CanRecord(TranscriptionMode.Direct));
    }

    [Fact]
    public void AnonymousQuotaRecordsOnlyBelowItsLimit()
    {
        var quota = new UserQuota { Plan = UserPlan.Free, AnonLimit = 300, TotalSeconds = 299 };
        Assert.True(quota.CanRecord(TranscriptionMode.Translate));

        // 299 of 300 may record but exactly 300 may not, so reaching the limit is enough to block.
        quota.TotalSeconds = 300;
        Assert.False(quota.CanRecord(TranscriptionMode.Direct));
    }

    [Fact]
    public void PaidPlanRecordsUntilTheServerSaysNothingIsLeft()
    {
        // 9999 seconds of Translate use does not block a Pro plan, so the free allowances do not
        // apply to it.
        var quota = new UserQuota { Plan = UserPlan.Pro, ModeSeconds = new ModeSeconds { Translate = 9999 } };
        Assert.True(quota.CanRecord(TranscriptionMode.Translate));

        // Once the server reports zero left, recording is refused for Direct as well, not just for
        // the mode with heavy use.
        quota.RemainingSecondsFromServer = 0;
        Assert.False(quota.CanRecord(TranscriptionMode.Direct));
    }

    [Fact]
    public void PlanWordsFromTheServer()
    {
        Assert.Equal(UserPlan.Basic, UserPlanExtensions.FromRawValue("basic"));
        // The server word "basic" maps to Basic, but the name shown to users is "Plus".
        Assert.Equal("Plus", UserPlanExtensions.FromRawValue("basic")!.Value.DisplayName());
        // An unknown plan word yields null rather than an exception.
        Assert.Null(UserPlanExtensions.FromRawValue("enterprise"));
    }

    [Fact]
    public void ModesCycleInMenuOrderAndUseTheBackendsWords()
    {
        // The cycle runs Polish, Direct, Translate and back to Polish.
        Assert.Equal(TranscriptionMode.Direct, TranscriptionMode.Polish.Next());
        Assert.Equal(TranscriptionMode.Translate, TranscriptionMode.Direct.Next());
        Assert.Equal(TranscriptionMode.Polish, TranscriptionMode.Translate.Next());
        Assert.Equal("translate", TranscriptionMode.Translate.RawValue());
    }

    [Fact]
    public void I18nGivesEnglishTextRatherThanTheKey()
    {
        Assert.Equal("Direct", TranscriptionMode.Direct.Label());
        // The looked-up text is a format string, and its {0} placeholder is filled with the name.
        Assert.Equal("Signed in as Ann", string.Format(I18n.T("signin.signedInAs"), "Ann"));
    }
}
