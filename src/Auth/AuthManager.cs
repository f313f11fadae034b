/*
 * Holds the signed-in user's identity and plan, and at construction restores them from an email
 * credential plus a userId setting saved by an earlier session. Google sign-in and phone recovery
 * both fill the properties and persist what LoadSavedSession needs. Both then try to claim any
 * pending referral code in the background, removing it only when the claim succeeds. SignOut
 * deletes the stored entries and resets to the Free plan. Nothing here calls SyncToAppState, so
 * callers invoke it to copy the current values into an AppState.
 */
using System.Security.Cryptography;
using System.Text;
using PrivaDor.Core;
using PrivaDor.Models;
using PrivaDor.Network;
using PrivaDor.Utilities;

namespace PrivaDor.Auth;

public class AuthManager
{
    public bool IsAuthenticated { get; private set; }
    public string? UserId { get; private set; }
    public string? Email { get; private set; }
    public string? DisplayName { get; private set; }
    public UserPlan Plan { get; private set; }

    public AuthManager()
    {
        // Leaves the user signed out unless both the email credential and the userId setting are
        // present.
        LoadSavedSession();
    }

    public async Task SignInAsync()
    {
        var result = await GoogleSignIn.SignInAsync();

        // A null refresh token or name leaves any previously stored entry of that key in place.
        CredentialStore.Save("email", result.Email);
        CredentialStore.Save("access_token", result.AccessToken);
        if (result.RefreshToken != null)
            CredentialStore.Save("refresh_token", result.RefreshToken);
        if (result.Name != null)
            CredentialStore.Save("name", result.Name);

        // Use a stable hash of the email as userId
        string hashedId = HashUserId(result.Email);

        // Plan is not changed here, so it keeps whatever value it already had.
        Email = result.Email;
        DisplayName = result.Name;
        UserId = hashedId;
        IsAuthenticated = true;
        // LoadSavedSession restores a session only when both this setting and the email credential
        // exist, so both writes are required.
        AppSettings.Set("userId", hashedId);

        // Claim pending referral if any
        string? pendingRef = AppSettings.Get("pendingReferralCode");
        if (!string.IsNullOrEmpty(pendingRef))
        {
            // Fire-and-forget: a failed or unsuccessful claim is swallowed and the code stays
            // stored for a later sign-in.
            _ = Task.Run(async () =>
            {
                try
                {
                    var claimResult = await ReferralEndpoint.ClaimAsync(hashedId, pendingRef);
                    if (claimResult?.Success == true)
                        AppSettings.Remove("pendingReferralCode");
                }
                catch { }
            });
        }
    }

    /// <summary>
    /// Sign in with phone number (recovery flow).
    /// </summary>
    public void SignInWithPhone(string userId, string maskedPhone, string plan)
    {
        UserId = userId;
        DisplayName = maskedPhone;
        Email = maskedPhone; // phone-based account has no email
        IsAuthenticated = true;
        AppSettings.Set("userId", userId);

        // Persist so session survives app restart
        CredentialStore.Save("email", maskedPhone);
        // The name is stored as the masked phone so that a restore shows it instead of deriving a
        // name from an '@' split.
        CredentialStore.Save("name", maskedPhone);

        // Set plan from recovered account
        var parsed = UserPlanExtensions.FromRawValue(plan);
        // An unrecognized plan string yields the enum's default value and is not persisted, so a
        // restart restores any earlier userPlan setting.
        Plan = parsed.GetValueOrDefault();
        if (parsed != null)
        {
            AppSettings.Set("userPlan", plan);
        }

        // Claim pending referral if any
        string? pendingRef = AppSettings.Get("pendingReferralCode");
        if (!string.IsNullOrEmpty(pendingRef))
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    var claimResult = await ReferralEndpoint.ClaimAsync(userId, pendingRef);
                    if (claimResult?.Success == true)
                        AppSettings.Remove("pendingReferralCode");
                }
                catch { }
            });
        }
    }

    /// <summary>
    /// The userPlan and pendingReferralCode settings are left in place.
    /// </summary>
    public void SignOut()
    {
        CredentialStore.Delete("email");
        CredentialStore.Delete("access_token");
        CredentialStore.Delete("refresh_token");
        CredentialStore.Delete("name");
        AppSettings.Remove("userId");

        Email = null;
        DisplayName = null;
        UserId = null;
        IsAuthenticated = false;
        Plan = UserPlan.Free;
    }

    public static string HashUserId(string email)
    {
        // SHA-256 hash of email + "_privador_salt"
        var input = email + "_privador_salt";
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>Sync auth state to AppState.</summary>
    public void SyncToAppState(AppState state)
    {
        state.IsAuthenticated = IsAuthenticated;
        state.UserId = UserId;
        state.UserName = DisplayName;
        state.UserPlan = Plan;
    }

    private void LoadSavedSession()
    {
        var email = CredentialStore.Load("email");
        var userId = AppSettings.Get("userId");
        if (!string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(userId))
        {
            Email = email;
            DisplayName = CredentialStore.Load("name") ?? email.Split('@')[0];
            UserId = userId;
            IsAuthenticated = true;

            // Restore plan from settings
            var planStr = AppSettings.Get("userPlan");
            // With no saved plan, Plan keeps its default value.
            if (planStr != null)
            {
                Plan = UserPlanExtensions.FromRawValue(planStr).GetValueOrDefault();
            }
        }
    }
}
