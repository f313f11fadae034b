using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PrivaDor.Stubs;

/// <summary>
/// The stand-in's in-memory state: accounts and their usage, speech keys, sign-in codes, orders,
/// referrals, live rooms and history. Every member is guarded by locking this object.
/// </summary>
public class StubState
{
    public const double AnonLimitSeconds = 300;
    public const int MaxReferrals = 20;

    public string Version { get; set; } = "1.0.0";

    internal readonly Dictionary<string, Account> Accounts = new();
    internal readonly HashSet<string> SpeechKeys = new();
    internal readonly Dictionary<string, string> PhoneCodes = new();
    internal readonly Dictionary<string, (string Plan, string Period)> PaidOrders = new();
    internal readonly Dictionary<string, string> ReferralOwners = new();   // code → owner
    internal readonly Dictionary<string, string> ReferralClaims = new();   // claimer → code
    internal readonly Dictionary<string, List<(string Speaker, string Text, string Lang)>> Rooms = new();
    /// <summary>The cloud history entries as posted.</summary>
    public readonly List<Dictionary<string, JsonElement>> History = new();

    /// <summary>The last code "sent" to a phone: the SMS stand-in, read by a person on the console or by a test.</summary>
    public string? CodeFor(string phone) { lock (this) return PhoneCodes.GetValueOrDefault(phone); }

    /// <summary>The billing stand-in: only a test's own call marks an order paid.</summary>
    public void MarkOrderPaid(string orderId, string plan, string period) { lock (this) PaidOrders[orderId] = (plan, period); }

    public bool IsValidSpeechKey(string key) { lock (this) return SpeechKeys.Contains(key); }

    internal Account AccountFor(string userId)
    {
        if (!Accounts.TryGetValue(userId, out var account))
            Accounts[userId] = account = new Account();
        account.RollMonth();
        return account;
    }

    /// <summary>One code per user, issued when first asked for.</summary>
    internal string ReferralCodeFor(string userId)
    {
        var code = Hash(userId)[..8].ToUpperInvariant();
        ReferralOwners[code] = userId;
        return code;
    }

    internal static string Hash(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..16].ToLowerInvariant();

    internal static double FreeLimit(string mode) => mode switch
    {
        "polish" => 600,
        "translate" => 300,
        _ => 3600,
    };

    internal class Account
    {
        public string Plan = "free";
        public double TotalSeconds;
        public string MonthKey = "";
        public Dictionary<string, double> ModeSeconds = new();
        public double MonthlySeconds => ModeSeconds.Values.Sum();

        /// <summary>Usage by mode counts for the current month only.</summary>
        public void RollMonth()
        {
            var month = DateTime.UtcNow.ToString("yyyy-MM");
            if (month == MonthKey) return;
            MonthKey = month;
            ModeSeconds = new();
        }
    }
}
