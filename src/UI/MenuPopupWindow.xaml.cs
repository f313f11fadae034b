/*
 * Code-behind for a tray popup window with three pages: main, settings and account. Only one page
 * is visible at a time, and the click handlers switch between them by flipping each page's
 * Visibility. Every handler reads and writes the shared AppState. The mode cards are rebuilt from
 * that state after each change, and a PropertyChanged subscription re-runs UpdateUI on the
 * dispatcher. Account, quota, microphone, invite and startup data are loaded lazily when the
 * settings page opens, and the quota is refreshed from the server each time the popup is shown.
 * Launch-at-startup is kept as a value under the current user's Run registry key rather than in
 * app settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PrivaDor.Core;
using PrivaDor.Models;
using PrivaDor.Utilities;

namespace PrivaDor.UI;

public partial class MenuPopupWindow : Window
{
    /// <summary>
    /// Shared application state; mode, plan, quota and toggle flags are read from here and written
    /// back here, so every other view of the state sees the same values.
    /// </summary>
    private readonly AppState _state;
    /// <summary>
    /// Supplies sign-in status, display name and email for the account UI, and performs sign-out.
    /// </summary>
    private readonly PrivaDor.Auth.AuthManager _authManager;
    /// <summary>
    /// Used to start and stop listening and to read the active hotkey text.
    /// </summary>
    private readonly App _app;
    /// <summary>
    /// Registry path under HKEY_CURRENT_USER where a named value makes Windows launch the program
    /// at sign-in.
    /// </summary>
    private const string AutoStartKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// The popup is built once and then shown or hidden repeatedly; its contents are filled here
    /// from the current state.
    /// </summary>
    public MenuPopupWindow(AppState state, PrivaDor.Auth.AuthManager authManager, App app)
    {
        // Must run first: every named element used by the calls below is created by the XAML load.
        InitializeComponent();
        _state = state;
        _authManager = authManager;
        _app = app;
        ApplyLocalization();
        BuildModeCards();
        LoadToggles();
        UpdateUI();
        // Property changes may be raised off the UI thread, so the refresh is queued on the
        // dispatcher; only UpdateUI runs here, not the mode cards or the settings page.
        _state.PropertyChanged += (_, _) => Dispatcher.BeginInvoke(UpdateUI);
    }

    /// <summary>
    /// Sets the fixed labels once at construction, so a later language change is not reflected
    /// until a new window is built.
    /// </summary>
    private void ApplyLocalization()
    {
        ListenText.Text = I18n.T("mode.listen");
        ListenDesc.Text = "  " + I18n.T("menu.real_time_captions");
        PrivacyBadge.Text = I18n.T("menu.privacy_badge");
        PrivacyTooltip.Content = I18n.T("menu.privacy_tooltip");
        NoiseLabel.Text = I18n.T("menu.noise_cancellation");
        SettingsLabel.Text = I18n.T("menu.settings");
        QuitLabel.Text = I18n.T("menu.quit");
        UpgradeLabel.Text = I18n.T("quota.upgrade");
        HotkeyHeader.Text = I18n.T("menu.section.hotkey");
        MicHeader.Text = I18n.T("menu.section.microphone");
        SoundLabel.Text = I18n.T("menu.sound_effects");
        AutoStartLabel.Text = I18n.T("menu.launch_at_startup");
    }

    /// <summary>
    /// Resets to the main page, starts a quota refresh for signed-in users, and places the window
    /// at the bottom-right of the work area.
    /// </summary>
    public void ShowNearTray()
    {
        // Make sure we're on main page
        MainPage.Visibility = Visibility.Visible;
        SettingsPage.Visibility = Visibility.Collapsed;
        AccountPage.Visibility = Visibility.Collapsed;

        // Fire-and-forget: the popup opens immediately and the account text updates once the
        // server answers.
        if (!string.IsNullOrEmpty(_state.UserId))
            _ = RefreshQuotaAsync();
        // The window is shown and laid out before positioning so that ActualWidth and ActualHeight
        // hold the real size.
        Show();
        UpdateLayout();
        // WorkArea excludes the taskbar, so a 12px gap from its right and bottom edges keeps the
        // popup just above the tray.
        var screen = SystemParameters.WorkArea;
        var left = screen.Right - ActualWidth - 12;
        var top = screen.Bottom - ActualHeight - 12;
        // If the window is larger than the work area, the computed edge would fall off-screen, so
        // it is pinned 8px inside the left or top edge instead.
        if (left < screen.Left) left = screen.Left + 8;
        if (top < screen.Top) top = screen.Top + 8;
        Left = left;
        Top = top;
        Activate();
    }

    // ── Page Navigation ──

    private void GoSettings_Click(object s, MouseButtonEventArgs e)
    {
        // The settings data is loaded before the page is shown so that it appears already filled.
        LoadSettingsPage();
        MainPage.Visibility = Visibility.Collapsed;
        SettingsPage.Visibility = Visibility.Visible;
        // Recalculate window size for new content
        UpdateLayout();
        var screen = SystemParameters.WorkArea;
        // Only Top is recomputed, keeping the bottom edge 12px above the work area bottom as the
        // height changes; Left stays where ShowNearTray put it.
        Top = screen.Bottom - ActualHeight - 12;
    }

    /// <summary>
    /// Returning to the main page changes the height again, so the bottom anchor is reapplied the
    /// same way.
    /// </summary>
    private void GoBack_Click(object s, MouseButtonEventArgs e)
    {
        SettingsPage.Visibility = Visibility.Collapsed;
        MainPage.Visibility = Visibility.Visible;
        UpdateLayout();
        var screen = SystemParameters.WorkArea;
        Top = screen.Bottom - ActualHeight - 12;
    }

    /// <summary>
    /// Refreshes all five settings sections each time the page opens, so registry, device and
    /// server changes since the last visit are picked up.
    /// </summary>
    private void LoadSettingsPage()
    {
        UpdateAccountUI();
        LoadHotkeyInfo();
        LoadMicrophones();
        LoadInviteSection();
        UpdateSettingsToggles();
    }

    // ── Mode Cards ──

    private void BuildModeCards()
    {
        // The cards are thrown away and recreated on every change instead of being updated in
        // place, so selection, labels and toggles always reflect the current state.
        ModeCards.Children.Clear();
        // The array order fixes the on-screen order: Polish, Direct, Translate.
        var modes = new[] { TranscriptionMode.Polish, TranscriptionMode.Direct, TranscriptionMode.Translate };
        foreach (var mode in modes)
            ModeCards.Children.Add(CreateModeCard(mode));
    }

    /// <summary>
    /// Builds one selectable card: a check or circle mark, a label and description, and for Polish
    /// a Plus switch or for Translate a target-language picker.
    /// </summary>
    private Border CreateModeCard(TranscriptionMode mode)
    {
        // Selected cards get a 2px accent border and a check mark; the others get a 1px theme
        // border and a gray circle.
        bool isSelected = _state.CurrentMode == mode;
        // Each mode has its own accent brush; any other value falls back to gray.
        var accent = mode switch
        {
            TranscriptionMode.Direct => new SolidColorBrush(Color.FromRgb(0x4A, 0xDE, 0x80)),
            TranscriptionMode.Translate => new SolidColorBrush(Color.FromRgb(0x2D, 0xD4, 0xBF)),
            TranscriptionMode.Polish => new SolidColorBrush(Color.FromRgb(0xA3, 0xE6, 0x35)),
            _ => Brushes.Gray
        };

        var card = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(isSelected ? 2 : 1),
            BorderBrush = isSelected ? accent : (Brush)FindResource("BorderColor"),
            Background = Brushes.White,
            Padding = new Thickness(10, 7, 10, 7),
            Margin = new Thickness(0, 0, 0, 5),
            Cursor = Cursors.Hand
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Radio icon
        var radio = new TextBlock
        {
            Text = isSelected ? "✓" : "○",
            Foreground = isSelected ? accent : Brushes.LightGray,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(radio, 0);
        grid.Children.Add(radio);

        // Labels
        var centerStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // When Polish Plus is on, the Polish card shows the Plus label and description in place of
        // the plain mode text.
        string displayLabel = mode.Label();
        string displayDesc = mode.Description();
        if (mode == TranscriptionMode.Polish && _state.IsPolishPlus)
        {
            displayLabel = I18n.T("mode.polish_plus");
            displayDesc = I18n.T("mode.polish_plus.desc");
        }
        centerStack.Children.Add(new TextBlock { Text = displayLabel, FontSize = 12, FontWeight = FontWeights.SemiBold });
        centerStack.Children.Add(new TextBlock { Text = displayDesc, FontSize = 10, Foreground = Brushes.Gray, TextTrimming = TextTrimming.CharacterEllipsis });
        Grid.SetColumn(centerStack, 1);
        grid.Children.Add(centerStack);

        // Right: Polish+ toggle or Translate language picker
        if (mode == TranscriptionMode.Polish)
        {
            // Polish+ toggle switch
            var rightPanel = new StackPanel 
            { 
                Orientation = Orientation.Horizontal, 
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 0, 0)
            };
            
            rightPanel.Children.Add(new TextBlock 
            { 
                Text = "+", 
                FontSize = 11, 
                FontWeight = FontWeights.Bold, 
                Foreground = _state.IsPolishPlus ? accent : Brushes.LightGray,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 3, 0)
            });
            
            // A code-built switch that mirrors IsPolishPlus; its look comes from CreateToggleStyle
            // with this card's accent brush.
            var toggleSwitch = new System.Windows.Controls.Primitives.ToggleButton 
            { 
                IsChecked = _state.IsPolishPlus,
                Width = 30,
                Height = 15,
                Style = CreateToggleStyle(accent),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Each flip writes the flag to state and rebuilds the cards, so the label, the plus
            // sign and the switch all redraw from the new value.
            toggleSwitch.Checked += (_, _) => { _state.IsPolishPlus = true; BuildModeCards(); };
            toggleSwitch.Unchecked += (_, _) => { _state.IsPolishPlus = false; BuildModeCards(); };
            
            rightPanel.Children.Add(toggleSwitch);
            Grid.SetColumn(rightPanel, 2);
            grid.Children.Add(rightPanel);
        }
        else if (mode == TranscriptionMode.Translate)
        {
            // Shows the current target language code in upper case, for example "de" becomes "DE";
            // clicking it opens the language menu.
            var langBtn = new TextBlock
            {
                Text = _state.TranslateTargetLanguage.ToUpperInvariant(),
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = accent,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 0, 0),
                Cursor = Cursors.Hand
            };
            // One menu item per supported target language, labelled as name plus short form.
            var langMenu = new ContextMenu();
            foreach (var lang in PrivaDor.Models.Language.SupportedTargets)
            {
                var item = new MenuItem { Header = $"{lang.Name} ({lang.Short})" };
                string code = lang.Code;
                // Each item stores its own language code; choosing it sets the target and rebuilds
                // the cards so the new code shows.
                item.Click += (_, _) => { _state.TranslateTargetLanguage = code; BuildModeCards(); };
                langMenu.Items.Add(item);
            }
            // Marking the event handled keeps it from bubbling to the card, so opening the picker
            // does not also switch the current mode.
            langBtn.MouseLeftButtonDown += (_, e) => { langMenu.IsOpen = true; e.Handled = true; };
            Grid.SetColumn(langBtn, 2);
            grid.Children.Add(langBtn);
        }

        card.Child = grid;
        // Clicking anywhere else on the card selects this mode and rebuilds, which moves the check
        // mark and accent border.
        card.MouseLeftButtonDown += (_, _) => { _state.CurrentMode = mode; BuildModeCards(); };

        return card;
    }

    // ── Toggle Switches ──

    private void LoadToggles()
    {
        // Only the noise icon is set here; the sound and startup switches are drawn by
        // UpdateSettingsToggles when the settings page opens.
        UpdateToggleIcons();
    }

    /// <summary>
    /// Flips the noise cancellation flag in state and redraws its icon; the icon shows the muted
    /// speaker while cancellation is on.
    /// </summary>
    private void Noise_Toggle(object s, RoutedEventArgs e)
    {
        _state.NoiseCancellation = !_state.NoiseCancellation;
        UpdateToggleIcons();
    }

    private void UpdateToggleIcons()
    {
        NoiseIcon.Text = _state.NoiseCancellation ? "🔇" : "🔊";
    }

    /// <summary>
    /// Flips the sound effects flag in state and redraws both settings switches.
    /// </summary>
    private void Sound_Toggle(object s, MouseButtonEventArgs e)
    {
        _state.SoundEnabled = !_state.SoundEnabled;
        UpdateSettingsToggles();
    }

    /// <summary>
    /// Reads the real registry state before acting, so the toggle follows what is stored rather
    /// than a cached flag.
    /// </summary>
    private void AutoStart_Toggle(object s, MouseButtonEventArgs e)
    {
        bool currently = IsAutoStartEnabled();
        // Opened writable; if the Run key cannot be opened, nothing is changed and the switch
        // simply redraws as it was.
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(AutoStartKey, true);
        if (key is not null)
        {
            if (!currently)
            {
                // The executable path is quoted so a path containing spaces is read as one
                // command; if the process path is unknown, no value is written and autostart stays
                // off.
                var proc = Environment.ProcessPath;
                if (proc is not null) key.SetValue("PrivaDor", $"\"{proc}\"");
            }
            else key.DeleteValue("PrivaDor", false);
        }
        UpdateSettingsToggles();
    }

    /// <summary>
    /// Redraws both settings switches: an on switch gets the green track with its thumb at the
    /// right, 2px from the edge, and an off switch gets the gray track with its thumb at the left.
    /// </summary>
    private void UpdateSettingsToggles()
    {
        var green = new SolidColorBrush(Color.FromRgb(0x22, 0xC5, 0x5E));
        var gray = new SolidColorBrush(Color.FromRgb(0xD1, 0xD5, 0xDB));
        SoundToggle.Background = _state.SoundEnabled ? green : gray;
        SoundThumb.HorizontalAlignment = _state.SoundEnabled ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left;
        SoundThumb.Margin = _state.SoundEnabled ? new Thickness(0, 0, 2, 0) : new Thickness(2, 0, 0, 0);

        // Autostart state is read from the registry every time, not kept in AppState.
        bool auto = IsAutoStartEnabled();
        AutoStartToggle.Background = auto ? green : gray;
        AutoStartThumb.HorizontalAlignment = auto ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left;
        AutoStartThumb.Margin = auto ? new Thickness(0, 0, 2, 0) : new Thickness(2, 0, 0, 0);
    }

    // ── Listen Toggle ──

    private async void Listen_Click(object s, MouseButtonEventArgs e)
    {
        // The same row both starts and stops listening, depending on whether a meeting is active
        // now.
        if (_state.IsMeetingActive)
            await _app.StopListeningAsync();
        else
            await _app.StartListeningAsync();
        // Called after the await so the row reflects the new state even if no PropertyChanged
        // arrives.
        UpdateUI();
    }

    // ── Account/Quota UI ──

    private void UpdateAccountUI()
    {
        // Fills the quota area of the settings page: the time-saved line, the account label, and
        // either per-mode free minutes, the server's remaining minutes for paid plans, or the
        // anonymous trial countdown.
        QuotaHeader.Text = I18n.T("quota.remaining");

        // Calculate total saved time: usage time × 3 (typing 3x slower than speaking)
        if (_state.UserQuota != null && _state.UserQuota.TotalSeconds > 60)
        {
            // Example: 600 seconds of use gives 10 minutes, and times 3 gives 30 minutes saved;
            // usage of 60 seconds or less shows no line.
            var savedMinutes = (int)(_state.UserQuota.TotalSeconds / 60 * 3.0);
            TimeSavedText.Text = "⏱ " + string.Format(I18n.T("account.time_saved"), savedMinutes);
        }
        else
        {
            TimeSavedText.Text = "";
        }

        if (_authManager.IsAuthenticated)
        {
            // Prefers the display name, then the email, and shows an empty label if both are null.
            AccountIconLabel.Text = _authManager.DisplayName ?? _authManager.Email ?? "";
            
            // Show remaining time for signed-in users
            if (_state.UserPlan == UserPlan.Free)
            {
                // With no quota yet, the free defaults 3600, 600 and 300 seconds show as 60, 10
                // and 5 min; the cast comes before the division, so 119.9 seconds shows as 1 min.
                int dR = (int)(_state.UserQuota?.RemainingSeconds(TranscriptionMode.Direct) ?? 3600) / 60;
                int pR = (int)(_state.UserQuota?.RemainingSeconds(TranscriptionMode.Polish) ?? 600) / 60;
                int tR = (int)(_state.UserQuota?.RemainingSeconds(TranscriptionMode.Translate) ?? 300) / 60;
                QuotaDetailText.Text = $"{I18n.T("mode.direct")}: {dR}min  ·  {I18n.T("mode.polish")}: {pR}min  ·  {I18n.T("mode.translate")}: {tR}min";
                UpgradeBtn.Visibility = Visibility.Visible;
                PlanBadge.Visibility = Visibility.Collapsed;
            }
            else
            {
                string planName = _state.UserPlan.DisplayName();
                // Paid plans show one server-provided total; when the server sent none, the detail
                // line is left blank.
                double? rawSecs = _state.UserQuota?.RemainingSecondsFromServer;
                if (rawSecs.HasValue)
                {
                    var remMinutes = (int)(rawSecs.Value / 60);
                    QuotaDetailText.Text = $"{remMinutes}min {I18n.T("quota.left_short")}";
                }
                else
                {
                    QuotaDetailText.Text = "";
                }
                // Pro users see plan badge instead of upgrade prompt
                UpgradeBtn.Visibility = Visibility.Collapsed;
                PlanBadge.Visibility = Visibility.Visible;
                PlanBadgeText.Text = planName;
            }
        }
        else
        {
            // Signed-out users always see the sign-in label and the upgrade button, with the plan
            // badge hidden.
            AccountIconLabel.Text = I18n.T("menu.sign_in");
            UpgradeBtn.Visibility = Visibility.Visible;
            PlanBadge.Visibility = Visibility.Collapsed;
            if (_state.UserQuota != null)
            {
                // Show anonymous trial quota countdown
                if (_state.UserQuota.AnonLimit.HasValue)
                {
                    // Clamped at zero so usage beyond the limit shows 0s rather than a negative
                    // count. Example: limit 300 and 125 used leaves 175, shown as 2min 55s.
                    int anonLeft = (int)Math.Max(0, _state.UserQuota.AnonLimit.Value - _state.UserQuota.TotalSeconds);
                    int aMin = anonLeft / 60;
                    int aSec = anonLeft % 60;
                    // Under one minute left, only the seconds are shown, for example "45s".
                    QuotaDetailText.Text = aMin > 0 ? $"{aMin}min {aSec}s {I18n.T("quota.left_short")}" : $"{aSec}s {I18n.T("quota.left_short")}";
                }
                else
                {
                    QuotaDetailText.Text = "";
                }
            }
            else
            {
                QuotaDetailText.Text = "";
            }
        }
    }

    /// <summary>
    /// Signs in through a modal window, then refreshes the quota area and, if it is open, the
    /// account page.
    /// </summary>
    private void SignIn_Click(object s, MouseButtonEventArgs e)
    {
        Hide(); // Hide menu so sign-in window gets focus (needed for paste from clipboard)
        var win = new SignInWindow(_state, _authManager);
        // ShowDialog blocks until the sign-in window closes, so the refreshes below see the
        // updated auth state.
        win.ShowDialog();
        UpdateAccountUI();
        if (AccountPage.Visibility == Visibility.Visible)
            UpdateAccountPage();
    }

    /// <summary>
    /// Signed-out users get the sign-in dialog instead of the account page, and the popup stays
    /// hidden afterwards.
    /// </summary>
    private void GoAccount_Click(object s, MouseButtonEventArgs e)
    {
        if (!_authManager.IsAuthenticated)
        {
            Hide();
            var win = new SignInWindow(_state, _authManager);
            win.ShowDialog();
            UpdateAccountUI();
            return;
        }
        SettingsPage.Visibility = Visibility.Collapsed;
        AccountPage.Visibility = Visibility.Visible;
        UpdateAccountPage();
    }

    /// <summary>
    /// Goes back only to the settings page; the main page stays collapsed.
    /// </summary>
    private void GoBackToSettings_Click(object s, MouseButtonEventArgs e)
    {
        AccountPage.Visibility = Visibility.Collapsed;
        SettingsPage.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Fills the account page from auth and state: email, plan, per-mode usage minutes and time
    /// saved, or a sign-in prompt when signed out.
    /// </summary>
    private void UpdateAccountPage()
    {
        AccountPageHeader.Text = I18n.T("menu.section.account");
        AccInfoLabel.Text = I18n.T("account.login_info");
        AccPlanLabel.Text = I18n.T("account.plan");
        AccUsageLabel.Text = I18n.T("account.usage");

        if (_authManager.IsAuthenticated)
        {
            AccEmailText.Text = _authManager.Email ?? "";
            AccPlanText.Text = _state.UserPlan.DisplayName();
            AccSignInBtn.Visibility = Visibility.Collapsed;
            AccSignOutBtn.Visibility = Visibility.Visible;
            AccSignOutLabel.Text = I18n.T("menu.sign_out");

            if (_state.UserQuota != null)
            {
                int directMin = (int)(_state.UserQuota.ModeSeconds.Direct / 60);
                int polishMin = (int)(_state.UserQuota.ModeSeconds.Polish / 60);
                int translateMin = (int)(_state.UserQuota.ModeSeconds.Translate / 60);
                // Uses the same times-3 formula as UpdateAccountUI, for example 1200 seconds gives
                // 60 minutes saved.
                int savedMin = (int)(_state.UserQuota.TotalSeconds / 60 * 3.0);

                AccUsageText.Text = $"{I18n.T("mode.direct")}: {directMin}min\n" +
                    $"{I18n.T("mode.polish")}: {polishMin}min\n" +
                    $"{I18n.T("mode.translate")}: {translateMin}min\n\n" +
                    $"⏱ {string.Format(I18n.T("account.time_saved"), savedMin)}";
            }
            else
            {
                AccUsageText.Text = "";
            }
        }
        else
        {
            AccEmailText.Text = I18n.T("menu.not_signed_in");
            // The signed-out plan text is a fixed English string, not a localized one.
            AccPlanText.Text = "Free";
            AccUsageText.Text = "";
            AccSignInBtn.Visibility = Visibility.Visible;
            AccSignInLabel.Text = I18n.T("menu.sign_in");
            AccSignOutBtn.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Signs out only after a Yes in the confirmation box; choosing No leaves everything as is.
    /// </summary>
    private void AccountSignOut_Click(object s, MouseButtonEventArgs e)
    {
        if (MessageBox.Show(I18n.T("signin.signout_confirm"), "PrivaDor",
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            _authManager.SignOut();
            // Pushes the signed-out auth data into AppState so the state-driven UI, such as the
            // main plan label, updates as well.
            _authManager.SyncToAppState(_state);
            AccountPage.Visibility = Visibility.Collapsed;
            SettingsPage.Visibility = Visibility.Visible;
            UpdateAccountUI();
        }
    }

    /// <summary>
    /// Signed-out users are sent to sign-in first; signed-in users get the payment page opened in
    /// the default browser.
    /// </summary>
    private void Upgrade_Click(object s, MouseButtonEventArgs e)
    {
        if (!_authManager.IsAuthenticated)
        {
            Hide();
            var win = new SignInWindow(_state, _authManager);
            win.ShowDialog();
            UpdateAccountUI();
            return;
        }

        // Without a user id there is nothing to attach the payment to, so the click does nothing.
        if (string.IsNullOrEmpty(_state.UserId)) return;
        Hide();
        // The callback and the user id are percent-encoded so they survive as single query-string
        // values.
        var callbackUrl = Uri.EscapeDataString("privador://payment-success");
        var url = $"https://pay.service.example/pay.html?userId={Uri.EscapeDataString(_state.UserId)}&callback={callbackUrl}";
        // UseShellExecute makes Windows open the URL with the default browser instead of trying to
        // run it as a program.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>
    /// Fetches the server's quota for the current user and replaces the whole quota snapshot in
    /// state; any failure is swallowed and the previous quota stays.
    /// </summary>
    private async Task RefreshQuotaAsync()
    {
        try
        {
            // Only called from ShowNearTray after checking that UserId is non-empty, which is what
            // the null-forgiving operator relies on.
            var q = await Network.QuotaEndpoint.FetchAsync(_state.UserId!);
            var planEnum = UserPlanExtensions.FromRawValue(q.Plan);
            // An unrecognized plan string leaves the current plan unchanged and is not saved to
            // settings.
            if (planEnum.HasValue)
            {
                _state.UserPlan = planEnum.Value;
                AppSettings.Set("userPlan", q.Plan);
            }
            // A new object is assigned rather than the old one being mutated, so the state setter
            // runs; its Plan is taken from state, which is the parsed plan or the previous one.
            _state.UserQuota = new UserQuota
            {
                TotalSeconds = q.TotalSeconds,
                MonthlySeconds = q.MonthlySeconds,
                ModeSeconds = new ModeSeconds { Direct = q.ModeSeconds.Direct, Translate = q.ModeSeconds.Translate, Polish = q.ModeSeconds.Polish },
                Plan = _state.UserPlan,
                MonthKey = q.MonthKey,
                Registered = q.Registered,
                AnonLimit = q.AnonLimit,
                RemainingSecondsFromServer = q.RemainingSeconds
            };
            // Runs the account refresh through the dispatcher so it executes on the UI thread.
            Dispatcher.Invoke(UpdateAccountUI);
        }
        catch { }
    }

    private void LoadHotkeyInfo()
    {
        // The hotkey text comes from the app at page-open time, so a changed binding shows the
        // next time the page opens.
        var hotkey = _app.GetActiveHotkey();
        HotkeyInfo.Text =
            $"• {hotkey}  →  {I18n.T("menu.hotkey.record")}\n" +
            $"• {I18n.T("menu.hotkey.cycle_desc")}";
    }

    /// <summary>
    /// Rebuilds the device list with the default entry first, then every active capture endpoint,
    /// and shows the saved device's name.
    /// </summary>
    private void LoadMicrophones()
    {
        // Fill _micDevices
        _micDevices.Clear();
        // An empty id stands for the system default microphone, matching the empty default of the
        // saved setting.
        _micDevices.Add(("", "Default"));
        try
        {
            // If device enumeration fails, the list keeps only the default entry.
            var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
            foreach (var d in enumerator.EnumerateAudioEndPoints(NAudio.CoreAudioApi.DataFlow.Capture, NAudio.CoreAudioApi.DeviceState.Active))
                _micDevices.Add((d.ID, d.FriendlyName));
        }
        catch { }

        var saved = AppSettings.Get("microphone", "");
        // If the saved id is not in the list, for example an unplugged device, FirstOrDefault
        // returns an empty tuple whose null name falls back to "Default"; the saved setting is
        // left unchanged.
        var selected = _micDevices.FirstOrDefault(m => m.id == saved);
        MicSelectedText.Text = selected.name ?? "Default";
    }

    /// <summary>
    /// Filled by LoadMicrophones and read by MicSelector_Click, so the popup lists the devices seen
    /// when the settings page was last opened.
    /// </summary>
    private List<(string id, string name)> _micDevices = new();

    /// <summary>
    /// Rebuilds the picker rows from _micDevices on each open, marking the saved device with a
    /// check and a tinted background.
    /// </summary>
    private void MicSelector_Click(object s, MouseButtonEventArgs e)
    {
        MicList.Children.Clear();
        var saved = AppSettings.Get("microphone", "");

        foreach (var (id, name) in _micDevices)
        {
            bool isSelected = id == saved;
            var row = new Border
            {
                Padding = new Thickness(10, 6, 10, 6),
                Cursor = Cursors.Hand,
                Background = isSelected ? new SolidColorBrush(Color.FromRgb(0xF0, 0xFD, 0xF4)) : Brushes.Transparent,
                CornerRadius = new CornerRadius(6)
            };
            var text = new TextBlock
            {
                Text = (isSelected ? "✓ " : "   ") + name,
                FontSize = 11,
                Foreground = isSelected
                    ? new SolidColorBrush(Color.FromRgb(0x16, 0xA3, 0x4A))
                    : new SolidColorBrush(Color.FromRgb(0x37, 0x41, 0x51))
            };
            row.Child = text;
            // Selecting a row saves its id, which is empty for the default entry, updates the
            // label, and closes the popup.
            row.MouseLeftButtonDown += (_, _) =>
            {
                AppSettings.Set("microphone", id);
                MicSelectedText.Text = name;
                MicPopup.IsOpen = false;
            };
            // Hover tinting skips the selected row so it keeps its selection color.
            row.MouseEnter += (_, _) => { if (!isSelected) row.Background = new SolidColorBrush(Color.FromRgb(0xF3, 0xF4, 0xF6)); };
            row.MouseLeave += (_, _) => { if (!isSelected) row.Background = Brushes.Transparent; };
            MicList.Children.Add(row);
        }

        MicPopup.IsOpen = true;
    }

    /// <summary>
    /// Autostart counts as enabled when the named value exists under the Run key, whatever its
    /// content; a missing key reads as disabled.
    /// </summary>
    private static bool IsAutoStartEnabled()
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(AutoStartKey, false);
        return key?.GetValue("PrivaDor") is not null;
    }

    // ── Invite Section ──

    private async void LoadInviteSection()
    {
        // Async void: the section is drawn at once with local values, then overwritten when server
        // stats arrive.
        InviteHeader.Text = I18n.T("menu.section.invite");

        // The invite section is hidden for signed-out users or when there is no user id.
        if (!_authManager.IsAuthenticated || _state.UserId == null)
        {
            InviteSection.Visibility = Visibility.Collapsed;
            return;
        }

        InviteSection.Visibility = Visibility.Visible;
        InviteRewardText.Text = I18n.T("menu.invite.reward_desc");

        string userId = _state.UserId;
        // The placeholder link uses the first 8 characters of the user id until the server returns
        // the real link.
        string shortCode = userId[..8];
        ReferralLinkText.Text = $"https://share.service.example/r/{shortCode}";
        // Shows 0/20 with an empty progress bar until real counts come back; a failed or empty
        // reply leaves these placeholders.
        InviteProgress.Text = "0/20";

        UpdateInviteProgress(0, 20);

        try
        {
            var stats = await Network.ReferralEndpoint.GetStatsAsync(userId);
            if (stats != null)
            {
                ReferralLinkText.Text = stats.Link;
                InviteProgress.Text = $"{stats.ReferralCount}/{stats.MaxReferrals}";
                UpdateInviteProgress(stats.ReferralCount, stats.MaxReferrals);
            }
        }
        catch { }
    }

    /// <summary>
    /// Copies the shown referral link and swaps the label for a confirmation for 1.5 seconds.
    /// </summary>
    private void CopyReferralLink_Click(object s, MouseButtonEventArgs e)
    {
        var link = ReferralLinkText.Text;
        // While the feedback shows, the label is not the link and the link is already copied.
        if (!string.IsNullOrEmpty(link) && link != I18n.T("menu.invite.copied"))
        {
            Clipboard.SetText(link);
            // Brief feedback: change text temporarily
            ReferralLinkText.Text = I18n.T("menu.invite.copied");
            // The delay runs off the UI thread, and the restore goes back through the dispatcher
            // because only the UI thread may change the text.
            Task.Run(async () =>
            {
                await Task.Delay(1500);
                Dispatcher.Invoke(() => ReferralLinkText.Text = link);
            });
        }
    }

    private void UpdateInviteProgress(int count, int max)
    {
        // A non-positive max would divide by zero, so the bar keeps its current width. Example: 5
        // of 20 fills 0.25 × 200 = 50px.
        if (max <= 0) return;
        // 200px total width for progress bar
        InviteProgressFill.Width = (double)count / max * 200;
    }

    // ── UI Update ──

    private void UpdateUI()
    {
        // The plan name is shown only when signed in; otherwise the label is emptied.
        PlanLabel.Text = _state.IsAuthenticated ? _state.UserPlan.DisplayName() : "";
        // Hide upgrade button if user is already on Pro/Pro+
        MainUpgradeLabel.Text = I18n.T("quota.upgrade");
        // The main upgrade button is shown for signed-out users and the Free plan.
        MainUpgradeBtn.Visibility = (!_state.IsAuthenticated || _state.UserPlan == UserPlan.Free) 
            ? Visibility.Visible : Visibility.Collapsed;
        // Switches the listen row between a red stop label and the normal listen label according
        // to the meeting state.
        if (_state.IsMeetingActive)
        {
            ListenIcon.Text = "⏹";
            ListenText.Text = I18n.T("menu.stop_listening");
            ListenText.Foreground = Brushes.Red;
        }
        else
        {
            ListenIcon.Text = "🎧";
            ListenText.Text = I18n.T("mode.listen");
            ListenText.Foreground = new SolidColorBrush(Color.FromRgb(0x1F, 0x29, 0x37));
        }
    }

    /// <summary>
    /// Ends the whole application, not just the popup.
    /// </summary>
    private void Quit_Click(object s, MouseButtonEventArgs e) => Application.Current.Shutdown();
    /// <summary>
    /// Hides the popup as soon as it loses focus, which is why the sign-in paths hide it explicitly
    /// before opening their dialog.
    /// </summary>
    private void Window_Deactivated(object s, EventArgs e) => Hide();

    // MARK: - Toggle Style

    private Style CreateToggleStyle(Brush accentColor)
    {
        // Builds in code a switch template that cannot be expressed as a static resource, because
        // the checked color depends on each card's accent brush.
        var style = new Style(typeof(System.Windows.Controls.Primitives.ToggleButton));
        
        var template = new ControlTemplate(typeof(System.Windows.Controls.Primitives.ToggleButton));
        
        // The track is 30×15 with rounded ends and a gray background, which is the unchecked look.
        var outerBorder = new FrameworkElementFactory(typeof(Border));
        outerBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        outerBorder.SetValue(FrameworkElement.WidthProperty, 30.0);
        outerBorder.SetValue(FrameworkElement.HeightProperty, 15.0);
        outerBorder.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(0xD1, 0xD5, 0xDB)));
        outerBorder.Name = "ToggleBorder";
        
        // An 11px white circle, 2px from the left edge when unchecked.
        var circle = new FrameworkElementFactory(typeof(Border));
        circle.SetValue(FrameworkElement.WidthProperty, 11.0);
        circle.SetValue(FrameworkElement.HeightProperty, 11.0);
        circle.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        circle.SetValue(Border.BackgroundProperty, Brushes.White);
        circle.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 0, 0, 0));
        circle.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        circle.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // The names ToggleBorder and Thumb must match the TargetName of the trigger setters below,
        // or the setters cannot find their targets.
        circle.Name = "Thumb";
        
        outerBorder.AppendChild(circle);
        template.VisualTree = outerBorder;
        
        // When checked, the track takes the accent color and the thumb moves to the right edge
        // with a 2px margin; unchecking drops the trigger and restores the template values.
        var triggerChecked = new Trigger { Property = System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, Value = true };
        triggerChecked.Setters.Add(new Setter(Border.BackgroundProperty, accentColor, "ToggleBorder"));
        triggerChecked.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right, "Thumb"));
        triggerChecked.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 2, 0), "Thumb"));
        template.Triggers.Add(triggerChecked);
        
        // The hand cursor is set through the style so every switch built from it shows it.
        style.Setters.Add(new Setter(System.Windows.Controls.Control.TemplateProperty, template));
        style.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
        
        return style;
    }
}
