/*
 * Shows a small pill window near the bottom of the work area that mirrors an AppState. A 60 ms
 * timer and state change notifications both call UpdateUI. UpdateUI switches the buttons, status
 * text, window opacity and a row of bar rectangles between a recording look and an idle look. A
 * change of CurrentMode also runs FlashModeName, which shows the mode label and flattens the bars
 * until a delayed fade ends. UpdateUI leaves the bars alone while that flash is visible. Button
 * clicks go to the App or cycle the mode, a press elsewhere drags the window, and closing stops
 * the timer and unsubscribes from the state.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using PrivaDor.Core;
using PrivaDor.Models;
using PrivaDor.Utilities;

namespace PrivaDor.UI;

public partial class FloatingPillWindow : Window
{
    private readonly AppState _state;
    private readonly App _app;
    private readonly DispatcherTimer _timer;
    private readonly Rectangle[] _bars;
    /// <summary>
    /// Kept in a field so OnClosed can detach the same delegate instance it attached; a fresh
    /// lambda there would not unsubscribe anything.
    /// </summary>
    private readonly System.ComponentModel.PropertyChangedEventHandler _onStateChanged;
    private const int BarCount = 32;

    // Win32: prevent window from stealing focus (WS_EX_NOACTIVATE = 0x08000000)
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hwnd, int nIndex);
    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hwnd, int nIndex, int dwNewLong);

    private string _hotkeyName = "";
    private readonly Random _rng = new();

    public FloatingPillWindow(AppState state, App app)
    {
        InitializeComponent();
        _state = state;
        _app = app;

        // Position at bottom center
        var workArea = SystemParameters.WorkArea;
        Left = (workArea.Width - Width) / 2;
        // Top sits 55 units above the work area's bottom edge, so with a bottom of 1040 the pill's
        // top is at 985.
        Top = workArea.Bottom - 55;

        // Idle average opacity
        Opacity = 0.85;

        // Create 32 wave bars
        _bars = new Rectangle[BarCount];
        double barWidth = 3, barGap = 1.5;
        double totalWidth = BarCount * (barWidth + barGap);
        // Each bar takes 3 + 1.5 = 4.5 units, so 32 bars span 144; startX splits what is left
        // equally, giving 28 on a 200-wide canvas.
        double startX = (WaveCanvas.Width - totalWidth) / 2; // center within the canvas
        for (int i = 0; i < BarCount; i++)
        {
            _bars[i] = new Rectangle
            {
                Width = barWidth, Height = 2, RadiusX = 1.5, RadiusY = 1.5,
                Fill = new SolidColorBrush(Color.FromArgb(0x60, 156, 163, 175))
            };
            Canvas.SetLeft(_bars[i], startX + i * (barWidth + barGap));
            Canvas.SetTop(_bars[i], 15);
            WaveCanvas.Children.Add(_bars[i]);
        }

        // Timer for UI updates
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
        // DispatcherTimer ticks on the UI thread, so UpdateUI may touch controls directly; while
        // recording each tick also redraws the random bar heights.
        _timer.Tick += (_, _) => UpdateUI();
        _timer.Start();

        // React to state changes on dispatcher thread
        _onStateChanged = (_, args) =>
        {
            // Posting to the Dispatcher keeps control updates on the UI thread whichever thread
            // raised PropertyChanged.
            Dispatcher.BeginInvoke(() =>
            {
                // Only a CurrentMode change starts a flash, but every notification refreshes the
                // UI at once instead of waiting for the next tick.
                if (args.PropertyName == "CurrentMode")
                    FlashModeName();
                UpdateUI();
            });
        };
        _state.PropertyChanged += _onStateChanged;
    }

    // Ensure the pill never appears in alt-tab or takes keyboard focus
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The handle only exists once the source is initialized, which is why the extended style
        // is changed here and not in the constructor.
        var hwnd = new WindowInteropHelper(this).Handle;
        var style = GetWindowLong(hwnd, GWL_EXSTYLE);
        // OR-ing keeps the existing extended styles and only adds the two flags.
        SetWindowLong(hwnd, GWL_EXSTYLE, style | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
    }

    public void SetHotkeyName(string name) => _hotkeyName = name;

    private void SetStreamText(string text, bool visible)
    {
        StreamText.Text = text;
        StreamText.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateUI()
    {
        // The same mapping is repeated in FlashModeName, so a color change must be made in both
        // places; modes not listed take the last arm.
        var modeColor = _state.CurrentMode switch
        {
            TranscriptionMode.Direct => Color.FromRgb(74, 222, 128),
            TranscriptionMode.Translate => Color.FromRgb(45, 212, 191),
            TranscriptionMode.Polish => Color.FromRgb(163, 230, 53),
            _ => Color.FromRgb(34, 197, 94),
        };

        ModeDot.Fill = new SolidColorBrush(Color.FromArgb(128, modeColor.R, modeColor.G, modeColor.B));

        if (_state.IsRecording)
        {
            Opacity = 0.92; // Recording bright

            MicButton.Visibility = Visibility.Collapsed;
            StopButton.Visibility = Visibility.Visible;

            // Live transcript display
            if (!string.IsNullOrEmpty(_state.DisplayTranscript))
            {
                var text = _state.DisplayTranscript;
                // Long transcripts keep only their tail: a 50-character text becomes "..." plus
                // its last 37 characters, 40 in all, so the newest words stay visible.
                if (text.Length > 40) text = "..." + text[^37..];
                SetStreamText(text, true);
            }
            else if (_state.IsPolishing)
            {
                // The polishing notice shows only when there is no transcript text, and
                // IsPolishPlus chooses between the two localized strings.
                SetStreamText(_state.IsPolishPlus ? I18n.T("pill.polishing_plus") : I18n.T("pill.polishing"), true);
            }
            else
            {
                SetStreamText("", false);
            }

            // Bar heights follow the audio level, weighted toward the center
            var amp = _state.AudioLevel;
            double center = BarCount / 2.0;
            for (int i = 0; i < BarCount; i++)
            {
                double distFromCenter = Math.Abs(i - center) / center;
                double weight = 1.0 - distFromCenter * 0.6; // center ~1.0, edges ~0.4
                double jitter = 0.5 + _rng.NextDouble() * 1.0;
                // With center 16, bar 0 gets weight 0.4 and bar 16 gets weight 1.0, and jitter
                // lies in [0.5, 1.5). For example, amp 0.3 at bar 16 with jitter 1.0 gives 0.3 × 1
                // × 1 × 50 = 15. Results are clamped to 2..26, and a level under 0.01 pins every
                // bar at 2.
                double barHeight = amp < 0.01 ? 2 : Math.Clamp(amp * weight * jitter * 50, 2, 26);
                _bars[i].Height = barHeight;
                // Top is recomputed from the new height so each bar stays vertically centered in
                // the canvas.
                Canvas.SetTop(_bars[i], (WaveCanvas.Height - barHeight) / 2);
                _bars[i].Fill = new SolidColorBrush(Color.FromArgb(0xCC, modeColor.R, modeColor.G, modeColor.B));
            }
        }
        else
        {
            Opacity = 0.85; // Idle average

            MicButton.Visibility = Visibility.Visible;
            StopButton.Visibility = Visibility.Collapsed;
            // A null ErrorMessage collapses the text, and any non-null message is shown.
            SetStreamText(_state.ErrorMessage ?? "", _state.ErrorMessage != null);

            // While a mode flash shows, its flattened bars in the mode color stay until it ends.
            if (ModeFlashBorder.Visibility == Visibility.Visible) return;
            for (int i = 0; i < BarCount; i++)
            {
                _bars[i].Height = 2;
                Canvas.SetTop(_bars[i], 13);
                _bars[i].Fill = new SolidColorBrush(Color.FromArgb(0x60, 156, 163, 175));
            }
        }
    }

    private void FlashModeName()
    {
        // No flash while recording, so the live bars are never overwritten; the new mode still
        // shows through the dot color that UpdateUI sets.
        if (_state.IsRecording) return;

        string label = _state.CurrentMode.Label();
        if (_state.CurrentMode == TranscriptionMode.Polish && _state.IsPolishPlus)
            label = I18n.T("mode.polish_plus");

        ModeFlashText.Text = label;
        ModeFlashBorder.Visibility = Visibility.Visible;
        ModeFlashBorder.Opacity = 1;
        Opacity = 0.92; // Mode flash bright

        var modeColor = _state.CurrentMode switch
        {
            TranscriptionMode.Direct => Color.FromRgb(74, 222, 128),
            TranscriptionMode.Translate => Color.FromRgb(45, 212, 191),
            TranscriptionMode.Polish => Color.FromRgb(163, 230, 53),
            _ => Color.FromRgb(34, 197, 94),
        };

        // Flatten bars and color them with mode color during flash
        foreach (var bar in _bars)
        {
            // Only the heights change here; the bars keep these values until the border collapses
            // and the idle branch of UpdateUI resets them.
            bar.Height = 5;
            bar.Fill = new SolidColorBrush(Color.FromArgb(0x90, modeColor.R, modeColor.G, modeColor.B));
        }

        // 1s delay, then 1.5s fade out
        var fadeAnimation = new DoubleAnimation
        {
            From = 1.0, To = 0.0,
            BeginTime = TimeSpan.FromSeconds(1),
            Duration = TimeSpan.FromSeconds(1.5)
        };
        // After the 1 s hold and the 1.5 s fade the border collapses, so the next idle UpdateUI
        // resets the bars. Idle opacity is restored only if recording has not started meanwhile.
        fadeAnimation.Completed += (_, _) =>
        {
            ModeFlashBorder.Visibility = Visibility.Collapsed;
            if (!_state.IsRecording)
                Opacity = 0.85; // Restore idle opacity after flash
        };
        // A new BeginAnimation replaces a running one, so quick successive mode changes restart
        // the full hold and fade.
        ModeFlashBorder.BeginAnimation(OpacityProperty, fadeAnimation);

        // Window opacity: same timing, 0.92 → 0.85 (idle)
        var windowFadeAnimation = new DoubleAnimation
        {
            From = 0.92, To = 0.85,
            BeginTime = TimeSpan.FromSeconds(1),
            Duration = TimeSpan.FromSeconds(1.5),
            // Released when done, so the opacity UpdateUI sets, such as recording's, shows again.
            FillBehavior = FillBehavior.Stop
        };
        // Clear any previous bright animation so it doesn't win HoldEnd
        BeginAnimation(OpacityProperty, null);
        // The animation starts from the 0.92 set above. Because it stops when done, afterwards the
        // local Opacity shows again: 0.85 from the Completed handler, or whatever UpdateUI last
        // set.
        BeginAnimation(OpacityProperty, windowFadeAnimation);
    }

    private void Mic_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (!_state.IsRecording)
            _app.StartRecordingFromPill();
    }

    private void Stop_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // Each button guards on IsRecording, so a click in the wrong state does nothing.
        if (_state.IsRecording)
            _app.StopRecordingFromPill();
    }

    private void Mode_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // Mode cycles only while idle; the resulting CurrentMode notification triggers the flash.
        if (!_state.IsRecording)
            _state.CurrentMode = _state.CurrentMode.Next();
    }

    private void Pill_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Don't drag if clicking on a button
        var src = e.OriginalSource as FrameworkElement;
        // Walks up Parent links from the clicked element. Hitting MicButton, StopButton or
        // ModeDot, or anything inside them, cancels the drag, while reaching null or the window
        // falls through to DragMove.
        while (src != null && src != this)
        {
            if (src == MicButton || src == StopButton || src == ModeDot)
                return; // don't drag from button area
            src = src.Parent as FrameworkElement;
        }
        DragMove();
    }

    protected override void OnClosed(EventArgs e)
    {
        // The timer and the state handler would otherwise keep running and holding this window
        // after it closes.
        _timer.Stop();
        _state.PropertyChanged -= _onStateChanged;
        base.OnClosed(e);
    }
}
