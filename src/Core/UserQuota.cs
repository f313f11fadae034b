namespace PrivaDor.Core;

public class ModeSeconds
{
    public double Direct { get; set; }
    public double Translate { get; set; }
    public double Polish { get; set; }
}

/// <summary>
/// The user's usage as the backend last reported it, updated locally after each recording.
/// </summary>
public class UserQuota
{
    public double TotalSeconds { get; set; }
    public double MonthlySeconds { get; set; }
    public ModeSeconds ModeSeconds { get; set; } = new();
    public UserPlan Plan { get; set; }
    public string MonthKey { get; set; } = "";
    public bool? Registered { get; set; }
    /// <summary>Set only for an anonymous user: the seconds allowed before sign-in.</summary>
    public double? AnonLimit { get; set; }
    /// <summary>Set only for paid plans.</summary>
    public double? RemainingSecondsFromServer { get; set; }

    // ── Free plan allowance per mode (the fallbacks the menu shows) ──
    private static double FreeLimit(TranscriptionMode mode) => mode switch
    {
        TranscriptionMode.Polish => 600,
        TranscriptionMode.Translate => 300,
        _ => 3600,
    };

    private double Used(TranscriptionMode mode) => mode switch
    {
        TranscriptionMode.Polish => ModeSeconds.Polish,
        TranscriptionMode.Translate => ModeSeconds.Translate,
        _ => ModeSeconds.Direct,
    };

    public double RemainingSeconds(TranscriptionMode mode) => Plan == UserPlan.Free
        ? Math.Max(0, FreeLimit(mode) - Used(mode))
        : Math.Max(0, RemainingSecondsFromServer ?? double.PositiveInfinity);

    public bool CanRecord(TranscriptionMode mode)
    {
        if (AnonLimit.HasValue) return TotalSeconds < AnonLimit.Value;
        if (Plan == UserPlan.Free) return RemainingSeconds(mode) > 0;
        return !(RemainingSecondsFromServer <= 0);
    }
}
