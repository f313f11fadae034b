namespace PrivaDor;

public enum UserPlan { Free, Basic, Pro }

public static class UserPlanExtensions
{
    /// <summary>The word the backend uses for the plan.</summary>
    public static string RawValue(this UserPlan plan) => plan switch
    {
        UserPlan.Basic => "basic",
        UserPlan.Pro => "pro",
        _ => "free",
    };

    /// <summary>Null for a word this build does not know, so callers keep the plan they have.</summary>
    public static UserPlan? FromRawValue(string raw) => raw switch
    {
        "free" => UserPlan.Free,
        "basic" => UserPlan.Basic,
        "pro" => UserPlan.Pro,
        _ => null,
    };

    /// <summary>"basic" is sold as Plus.</summary>
    public static string DisplayName(this UserPlan plan) => plan switch
    {
        UserPlan.Basic => "Plus",
        UserPlan.Pro => "Pro",
        _ => "Free",
    };
}
