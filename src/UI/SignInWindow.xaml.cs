/*
 * Dialog offering Google or phone-code sign-in. On success, either path syncs auth into AppState,
 * refreshes the plan from the quota endpoint, sets SignedIn and closes. Sending a phone code
 * starts a one-second DispatcherTimer that locks resending for 60 seconds, and closing the window
 * stops that timer. Failures only restore the buttons and show status text.
 */
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PrivaDor.Auth;
using PrivaDor.Core;
using PrivaDor.Models;
using PrivaDor.Network;
using PrivaDor.Utilities;

namespace PrivaDor.UI;

public partial class SignInWindow : Window
{
    /// <summary>
    /// Becomes true only just before Close on a successful path, so the caller sees false after a
    /// cancel or failure.
    /// </summary>
    public bool SignedIn { get; private set; }

    private readonly AppState _state;
    private readonly AuthManager _authManager;
    /// <summary>
    /// A new timer is created on every successful code send, and OnClosed stops only the latest
    /// one.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _countdownTimer;
    private int _countdown;

    /// <summary>
    /// Matches exactly 11 digits beginning with 1, applied after NormalizePhone.
    /// </summary>
    private static readonly Regex ChinaPhoneRegex = new(@"^1\d{10}$");

    public SignInWindow(AppState state, AuthManager authManager)
    {
        InitializeComponent();
        _state = state;
        _authManager = authManager;

        TitleText.Text = I18n.T("signin.title");
        GoogleTabText.Text = "Google";
        PhoneTabText.Text = I18n.T("signin.phone_tab");
        GoogleDesc.Text = I18n.T("signin.desc.windows");
        GoogleSignInLabel.Text = I18n.T("signin.button");
        PhoneHint.Text = I18n.T("signin.phone_hint");
        SendCodeLabel.Text = I18n.T("signin.send_code");
        LoginLabel.Text = I18n.T("signin.phone_login");
        CancelText.Text = I18n.T("nav.back");
        PhoneInput.Text = "";
        CodeInput.Text = "";
    }

    // MARK: - Tab switching

    private void GoogleTab_Click(object s, MouseButtonEventArgs e)
    {
        // Tab clicks only swap colours and panel visibility, so text typed in the phone panel is
        // kept across switches.
        GoogleTab.Background = new SolidColorBrush(Color.FromRgb(34, 197, 94));
        GoogleTabText.Foreground = Brushes.White;
        PhoneTab.Background = new SolidColorBrush(Color.FromRgb(243, 244, 246));
        PhoneTabText.Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128));
        GooglePanel.Visibility = Visibility.Visible;
        PhonePanel.Visibility = Visibility.Collapsed;
    }

    private void PhoneTab_Click(object s, MouseButtonEventArgs e)
    {
        PhoneTab.Background = new SolidColorBrush(Color.FromRgb(34, 197, 94));
        PhoneTabText.Foreground = Brushes.White;
        GoogleTab.Background = new SolidColorBrush(Color.FromRgb(243, 244, 246));
        GoogleTabText.Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128));
        PhonePanel.Visibility = Visibility.Visible;
        GooglePanel.Visibility = Visibility.Collapsed;
    }

    // MARK: - Google sign-in

    private async void GoogleSignIn_Click(object s, MouseButtonEventArgs e)
    {
        try
        {
            // The button stays disabled while sign-in runs and is restored by the catch on any
            // failure. FetchQuotaAsync swallows its own errors, so a quota failure never undoes a
            // sign-in.
            GoogleSignInBtn.IsEnabled = false;
            GoogleSignInLabel.Text = I18n.T("signin.signingIn");
            await _authManager.SignInAsync();
            _authManager.SyncToAppState(_state);
            await FetchQuotaAsync();
            SignedIn = true;
            Close();
        }
        catch
        {
            GoogleSignInLabel.Text = I18n.T("signin.button");
            GoogleSignInBtn.IsEnabled = true;
        }
    }

    // MARK: - Phone sign-in

    /// 国内手机号：自动剥 +86 / 86 前缀
    private static string NormalizePhone(string input)
    {
        // "+86 123 4567 8901" becomes "+8612345678901", then "12345678901". A bare "86" is
        // stripped only when the whole string is 13 characters, meaning 86 plus 11 digits.
        var p = input.Trim().Replace(" ", "").Replace("-", "");
        if (p.StartsWith("+86")) p = p[3..];
        else if (p.StartsWith("86") && p.Length == 13) p = p[2..];
        return p;
    }

    private async void SendCode_Click(object s, MouseButtonEventArgs e)
    {
        var phone = NormalizePhone(PhoneInput.Text);
        // Validation happens before any request, and the button is not disabled on this path.
        if (!ChinaPhoneRegex.IsMatch(phone))
        {
            PhoneStatus.Text = I18n.T("signin.phone_invalid");
            PhoneStatus.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
            return;
        }

        try
        {
            SendCodeBtn.IsEnabled = false;
            PhoneStatus.Text = "";

            await PhoneAuthEndpoint.SendCodeAsync(phone);

            CodePanel.Visibility = Visibility.Visible;
            CodeInput.Focus();

            // The label shows "60s" and each tick subtracts one. When the count reaches 0 the
            // timer stops, the button is re-enabled and the resend text appears.
            _countdown = 60;
            SendCodeLabel.Text = $"{_countdown}s";
            // DispatcherTimer ticks run on the UI thread, so the handler can update controls
            // directly.
            _countdownTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _countdownTimer.Tick += (_, _) =>
            {
                _countdown--;
                if (_countdown <= 0)
                {
                    _countdownTimer!.Stop();
                    SendCodeBtn.IsEnabled = true;
                    SendCodeLabel.Text = I18n.T("signin.resend_code");
                }
                else
                {
                    SendCodeLabel.Text = $"{_countdown}s";
                }
            };
            _countdownTimer.Start();

            PhoneStatus.Text = I18n.T("signin.code_sent");
            PhoneStatus.Foreground = new SolidColorBrush(Color.FromRgb(34, 197, 94));
        }
        catch
        {
            SendCodeBtn.IsEnabled = true;
            PhoneStatus.Text = I18n.T("signin.send_code_failed");
            PhoneStatus.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
        }
    }

    private async void PhoneLogin_Click(object s, MouseButtonEventArgs e)
    {
        var phone = NormalizePhone(PhoneInput.Text);
        var code = CodeInput.Text.Trim();
        // Only the length of the trimmed code is checked. The phone is re-read from the input box
        // here, not carried over from the send step.
        if (code.Length != 6)
        {
            PhoneStatus.Text = I18n.T("signin.code_invalid");
            PhoneStatus.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
            return;
        }

        try
        {
            LoginBtn.IsEnabled = false;
            LoginLabel.Text = I18n.T("signin.signingIn");

            var result = await PhoneAuthEndpoint.VerifyAsync(phone, code);
            // SyncToAppState runs before FetchQuotaAsync because that method reads _state.UserId
            // and does nothing when it is null.
            _authManager.SignInWithPhone(result.UserId, result.Phone, result.Plan);
            _authManager.SyncToAppState(_state);
            await FetchQuotaAsync();
            SignedIn = true;
            Close();
        }
        catch
        {
            // Every failure, including a network error, shows the same wrong-code message.
            LoginBtn.IsEnabled = true;
            LoginLabel.Text = I18n.T("signin.phone_login");
            PhoneStatus.Text = I18n.T("signin.code_wrong");
            PhoneStatus.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
        }
    }

    private async Task FetchQuotaAsync()
    {
        if (_state.UserId == null) return;
        try
        {
            var quota = await QuotaEndpoint.FetchAsync(_state.UserId);
            // An unrecognized plan string leaves both the state and the settings unchanged. A
            // recognized one is stored raw under "userPlan".
            var plan = UserPlanExtensions.FromRawValue(quota.Plan);
            if (plan.HasValue)
            {
                _state.UserPlan = plan.Value;
                AppSettings.Set("userPlan", quota.Plan);
            }
        }
        catch { /* Non-critical */ }
    }

    private void Cancel_Click(object s, MouseButtonEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        // Stops the countdown so that no tick touches controls after the window has closed.
        _countdownTimer?.Stop();
        base.OnClosed(e);
    }
}
