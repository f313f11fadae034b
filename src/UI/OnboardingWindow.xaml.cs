/*
 * Runs a four-page first-run wizard whose pages are built in code into ContentPanel on every page
 * change. ShowStep is the one place pages are built: it clears the panel, redraws the step dots,
 * calls one Build method and relabels the Back and Next buttons. The hotkey page subscribes to the
 * app's OnHotkeyPressed event and keeps Next locked until a press arrives; leaving that page,
 * switching preset and closing the window each unsubscribe. Finishing with Next on the last page
 * and closing the window both save onboardingComplete and invoke the completion callback.
 */
using System.Windows;
using System.Windows.Input;
using PrivaDor.Auth;
using PrivaDor.Core;
using PrivaDor.Utilities;

namespace PrivaDor.UI;

public partial class OnboardingWindow : Window
{
    /// <summary>
    /// Passed on only to the sign-in dialog.
    /// </summary>
    private readonly AppState _state;
    private readonly AuthManager _authManager;
    /// <summary>
    /// Invoked when the wizard is finished or closed, after the onboardingComplete setting is
    /// saved.
    /// </summary>
    private readonly Action _onComplete;
    /// <summary>
    /// Visible page index, 0 to TotalSteps - 1; ShowStep reads the old value before overwriting it
    /// so it knows which page is being left.
    /// </summary>
    private int _currentStep = 0;
    private const int TotalSteps = 4;
    /// <summary>
    /// Set by the first hotkey press on the hotkey page so later presses don't repeat the success
    /// styling; reset each time that page is rebuilt.
    /// </summary>
    private bool _hotkeyTested;
    /// <summary>
    /// Position in the app's preset list; it starts at 0, so the first switch selects preset 1.
    /// </summary>
    private int _currentPresetIndex;

    // Hotkey demo UI elements (cached for refresh)
    private System.Windows.Controls.Border? _key1Border;
    private System.Windows.Controls.Border? _key2Border;
    /// <summary>
    /// Status line under the key caps, replaced with the success message when the hotkey fires.
    /// </summary>
    private System.Windows.Controls.TextBlock? _hotkeyStatus;

    public OnboardingWindow(AppState state, AuthManager authManager, Action onComplete)
    {
        _state = state; _authManager = authManager; _onComplete = onComplete;
        // ShowStep runs after InitializeComponent because it fills ContentPanel, StepIndicators
        // and the nav buttons declared in XAML.
        InitializeComponent(); ShowStep(0);
    }

    private void ShowStep(int step)
    {
        // Cleanup previous step listeners
        if (_currentStep == 2 && step != 2)
        {
            ((App)Application.Current).OnHotkeyPressed -= OnHotkeyTestReceived;
            // The hotkey page disabled and dimmed Next; the other pages have no gate, so it is
            // restored here.
            NextButton.IsEnabled = true;
            NextButton.Opacity = 1;
        }

        // Clearing first gives every Build method an empty panel; UpdateIndicators must follow the
        // assignment because it highlights the dot at _currentStep.
        _currentStep = step; ContentPanel.Children.Clear(); UpdateIndicators();
        switch (step)
        {
            case 0: BuildWelcomeStep(); break;
            case 1: BuildSignInStep(); break;
            case 2: BuildHotkeyStep(); break;
            case 3: BuildDoneStep(); break;
        }
        // Back is hidden on the first page only.
        BackButton.Visibility = step > 0 ? Visibility.Visible : Visibility.Collapsed;
        BackButton.Content = I18n.T("nav.back");
        // Page 0 shows the get-started label, page 3 the start label, and pages 1 and 2 a plain
        // next label.
        NextButton.Content = step == 0 ? I18n.T("nav.getStarted") : step == 3 ? I18n.T("ready.start") : I18n.T("nav.next");
    }

    void BuildWelcomeStep()
    {
        AddTitle(I18n.T("welcome.title"));
        AddSubtitle(I18n.T("welcome.subtitle.windows"));
        AddSpacer(16);
        AddFeature(I18n.T("mode.polish"),   I18n.T("mode.polish.desc"));
        AddFeature(I18n.T("mode.direct"),   I18n.T("mode.direct.desc"));
        AddFeature(I18n.T("mode.translate"),I18n.T("mode.translate.desc"));
    }

    void BuildSignInStep()
    {
        AddTitle(I18n.T("signin.title"));
        AddSpacer(10);

        // Next stays enabled on this page in both branches, so the user can move on without
        // signing in.
        if (_authManager.IsAuthenticated)
        {
            // Falls back from display name to email to an empty string, so the format call never
            // gets null.
            AddText(string.Format(I18n.T("signin.signedInAs"), _authManager.DisplayName ?? _authManager.Email ?? ""));
            AddSpacer(10);
            var checkmark = new System.Windows.Controls.TextBlock
            {
                Text = "✓",
                FontSize = 32,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(34, 197, 94)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            ContentPanel.Children.Add(checkmark);
        }
        else
        {
            AddText(I18n.T("signin.desc.windows"));
            AddSpacer(16);

            var btn = new System.Windows.Controls.Button
            {
                Content = I18n.T("signin.button"),
                FontSize = 13,
                Padding = new Thickness(24, 10, 24, 10),
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(34, 197, 94)),
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            btn.Click += (_, _) =>
            {
                var signIn = new SignInWindow(_state, _authManager);
                // ShowDialog blocks until the sign-in window closes; rebuilding the page then
                // re-reads IsAuthenticated, so the checkmark replaces the button if sign-in
                // worked.
                signIn.ShowDialog();
                // Refresh step to show signed-in state
                ShowStep(1);
            };
            ContentPanel.Children.Add(btn);
            AddSpacer(10);
            var skip = new System.Windows.Controls.TextBlock
            {
                Text = I18n.T("signin.skipHint"),
                FontSize = 11,
                Foreground = System.Windows.Media.Brushes.Gray,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            ContentPanel.Children.Add(skip);
        }
    }

    void BuildHotkeyStep()
    {
        // A rebuilt page, including one rebuilt after a preset switch, must be tested again before
        // Next unlocks.
        _hotkeyTested = false;
        NextButton.IsEnabled = false;
        NextButton.Opacity = 0.4;

        var app = (App)Application.Current;
        // For example "Ctrl + `" splits into "Ctrl " and " `", which Trim turns into two caps;
        // only the first two parts are drawn, and a value with no '+' keeps the backtick default
        // for the second cap.
        var activeKeys = app.GetActiveHotkey().Split('+');
        string hotkeyPart1 = activeKeys.Length > 0 ? activeKeys[0].Trim() : "Ctrl";
        string hotkeyPart2 = activeKeys.Length > 1 ? activeKeys[1].Trim() : "`";

        AddTitle(I18n.T("hotkey.title"));
        AddSpacer(8);
        AddText(I18n.T("onboarding.hotkey.try_prompt"));
        AddSpacer(20);

        // Key cap container
        var keyRow = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };

        // Normal unvisited key colors (grey/white box)
        var normalBg = System.Windows.Media.Color.FromRgb(243, 244, 246);
        var normalFg = System.Windows.Media.Color.FromRgb(75, 85, 99);

        // Key 1
        _key1Border = CreateKeyCap(hotkeyPart1, normalBg, normalFg);
        // Cached in a field so OnHotkeyTestReceived can recolor it later.
        keyRow.Children.Add(_key1Border);

        // Plus separator
        keyRow.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "+",
            FontSize = 20,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(156, 163, 175)),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 12, 0)
        });

        // Key 2
        _key2Border = CreateKeyCap(hotkeyPart2, normalBg, normalFg);
        keyRow.Children.Add(_key2Border);

        ContentPanel.Children.Add(keyRow);
        AddSpacer(16);

        _hotkeyStatus = new System.Windows.Controls.TextBlock
        {
            Text = I18n.T("onboarding.hotkey.waiting"),
            FontSize = 12,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(156, 163, 175)),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
        ContentPanel.Children.Add(_hotkeyStatus);
        AddSpacer(12);

        // "Switch Hotkey" button/link
        var switchLink = new System.Windows.Controls.TextBlock
        {
            Text = I18n.T("onboarding.hotkey.switch"),
            FontSize = 11,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 197, 94)),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Cursor = Cursors.Hand,
            TextDecorations = System.Windows.TextDecorations.Underline
        };
        // Clicking cycles to the next preset and rebuilds this page with its keys.
        switchLink.MouseLeftButtonDown += (_, _) => SwitchToNextHotkey();
        ContentPanel.Children.Add(switchLink);

        // Subscribed after the UI exists so the handler always finds the caps and status line;
        // removed when leaving this page, switching preset or closing.
        app.OnHotkeyPressed += OnHotkeyTestReceived;
    }

    /// <summary>
    /// Builds one key cap whose child is a TextBlock, which OnHotkeyTestReceived casts back to
    /// recolor the label.
    /// </summary>
    private System.Windows.Controls.Border CreateKeyCap(string label, System.Windows.Media.Color bg, System.Windows.Media.Color fg)
    {
        var border = new System.Windows.Controls.Border
        {
            Background = new System.Windows.Media.SolidColorBrush(bg),
            CornerRadius = new System.Windows.CornerRadius(10),
            Padding = new Thickness(20, 14, 20, 14),
            MinWidth = 70,
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(229, 231, 235)), // subtle grey border
            BorderThickness = new Thickness(1, 1, 1, 3) // 3D keycap shadow illusion
        };

        border.Child = new System.Windows.Controls.TextBlock
        {
            Text = label,
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = new System.Windows.Media.SolidColorBrush(fg),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };

        return border;
    }

    private void OnHotkeyTestReceived()
    {
        // Dispatcher.Invoke runs the update on the window's UI thread, so it works even if the
        // event is raised from another thread.
        Dispatcher.Invoke(() =>
        {
            // Only the first press after the page is built changes the UI.
            if (_hotkeyTested) return;
            _hotkeyTested = true;

            // Green success colors
            var successColor = System.Windows.Media.Color.FromRgb(34, 197, 94);
            var successBg = System.Windows.Media.Color.FromRgb(220, 252, 231);

            // Update key caps to green
            if (_key1Border is not null)
            {
                _key1Border.Background = new System.Windows.Media.SolidColorBrush(successBg);
                _key1Border.BorderBrush = new System.Windows.Media.SolidColorBrush(successColor);
                ((System.Windows.Controls.TextBlock)_key1Border.Child!).Foreground =
                    new System.Windows.Media.SolidColorBrush(successColor);
            }
            if (_key2Border is not null)
            {
                _key2Border.Background = new System.Windows.Media.SolidColorBrush(successBg);
                _key2Border.BorderBrush = new System.Windows.Media.SolidColorBrush(successColor);
                ((System.Windows.Controls.TextBlock)_key2Border.Child!).Foreground =
                    new System.Windows.Media.SolidColorBrush(successColor);
            }

            // Update status
            if (_hotkeyStatus is not null)
            {
                _hotkeyStatus.Text = "✓ " + I18n.T("onboarding.hotkey.success");
                _hotkeyStatus.Foreground = new System.Windows.Media.SolidColorBrush(successColor);
                _hotkeyStatus.FontWeight = FontWeights.SemiBold;
            }

            // Unlocks the gate that BuildHotkeyStep set.
            NextButton.IsEnabled = true;
            NextButton.Opacity = 1;
        });
    }

    private void SwitchToNextHotkey()
    {
        var app = (App)Application.Current;
        var presets = app.GetHotkeyPresets();

        // The index wraps around; with three presets it goes 0, 1, 2, 0. The list must not be
        // empty, since the modulo divides by its length.
        _currentPresetIndex = (_currentPresetIndex + 1) % presets.Length;
        string newHotkey = presets[_currentPresetIndex];

        // Apply the new hotkey
        app.SwitchHotkey(newHotkey);

        // Reset test state
        _hotkeyTested = false;

        // Remove old listener and rebuild step UI
        app.OnHotkeyPressed -= OnHotkeyTestReceived;
        // ShowStep's cleanup runs only when moving to a different page, so the handler is removed
        // by hand above and BuildHotkeyStep adds it back, leaving one subscription.
        ShowStep(2); // Re-render the hotkey step with new keys
    }

    void BuildDoneStep()
    {
        AddTitle(I18n.T("ready.title"));
        AddSpacer(16);

        var checkmark = new System.Windows.Controls.TextBlock
        {
            Text = "✓",
            FontSize = 48,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 197, 94)),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
        ContentPanel.Children.Add(checkmark);
        AddSpacer(16);

        AddText(I18n.T("ready.subtitle.windows"));
        AddSpacer(12);

        var hotkey = ((App)Application.Current).GetActiveHotkey();
        // Puts the active hotkey wherever the localized tip contains the literal "Fn + Ctrl"; tips
        // 3 and 4 are shown unchanged.
        AddText("• " + I18n.T("ready.tip1").Replace("Fn + Ctrl", hotkey));
        AddText("• " + I18n.T("ready.tip2").Replace("Fn + Ctrl", hotkey));
        AddText("• " + I18n.T("ready.tip3"));
        AddText("• " + I18n.T("ready.tip4"));
    }

    private void AddTitle(string text)
    {
        ContentPanel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = text,
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(31, 41, 55))
        });
    }
    private void AddSubtitle(string text) => ContentPanel.Children.Add(new System.Windows.Controls.TextBlock
    {
        Text = text, FontSize = 13, Foreground = System.Windows.Media.Brushes.Gray,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        Margin = new System.Windows.Thickness(0, 4, 0, 0)
    });
    private void AddText(string text) => ContentPanel.Children.Add(new System.Windows.Controls.TextBlock
    {
        Text = text, FontSize = 12, TextAlignment = System.Windows.TextAlignment.Center,
        Foreground = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(75, 85, 99)),
        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        LineHeight = 20
    });
    private void AddFeature(string name, string desc)
    {
        var panel = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new System.Windows.Thickness(0, 3, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "  " + name, FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 197, 94)) });
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "  — " + desc, FontSize = 12, Foreground = System.Windows.Media.Brushes.Gray });
        ContentPanel.Children.Add(panel);
    }

    /// <summary>
    /// An empty Border with only a height gives vertical spacing in the stack.
    /// </summary>
    private void AddSpacer(double height) => ContentPanel.Children.Add(new System.Windows.Controls.Border { Height = height });

    private void UpdateIndicators()
    {
        StepIndicators.Children.Clear();
        // One dot per page, with the current page in the accent color.
        for (int i = 0; i < TotalSteps; i++)
        {
            var dot = new System.Windows.Shapes.Ellipse
            {
                Width = 8, Height = 8,
                Fill = i == _currentStep
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 197, 94))
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(209, 213, 219)),
                Margin = new System.Windows.Thickness(4, 0, 4, 0)
            };
            StepIndicators.Children.Add(dot);
        }
    }

    private void Close_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        ((App)Application.Current).OnHotkeyPressed -= OnHotkeyTestReceived;
        // Closing the window counts as finishing, so onboarding is not shown as incomplete
        // afterward.
        AppSettings.SetBool("onboardingComplete", true);
        _onComplete();
        Close();
    }
    private void Back_Click(object sender, RoutedEventArgs e) { if (_currentStep > 0) ShowStep(_currentStep - 1); }
    private void Next_Click(object sender, RoutedEventArgs e)
    {
        // On the last page Next finishes the wizard the same way the close control does.
        if (_currentStep < TotalSteps - 1) ShowStep(_currentStep + 1);
        else { AppSettings.SetBool("onboardingComplete", true); _onComplete(); Close(); }
    }
}
