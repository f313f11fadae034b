using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using H.NotifyIcon;
using PrivaDor.Auth;
using PrivaDor.Core;
using PrivaDor.Hotkey;
using PrivaDor.Models;
using PrivaDor.Network;
using PrivaDor.UI;
using PrivaDor.Utilities;

namespace PrivaDor;

public partial class App : Application
{
    /// <summary>
    /// Kept in a static field for the whole process lifetime; a second launch opening the same name
    /// gets isFirst false.
    /// </summary>
    private static System.Threading.Mutex? _singleInstanceMutex;
    private TaskbarIcon? _trayIcon;
    private HotkeyManager? _hotkeyManager;
    /// <summary>
    /// Single state object shared with the pill, menu, onboarding and sessions; its PropertyChanged
    /// event also redraws the tray icon.
    /// </summary>
    private AppState _state = new();
    private AuthManager _authManager = new();
    /// <summary>
    /// Shared by preheat and start, so a preheated session is the one that records. It is set to
    /// null after a stop, on a failed start and on a mode change.
    /// </summary>
    private TranscriptionSession? _session;
    private MeetingSession? _meetingSession;
    /// <summary>
    /// True only while StopRecordingAsync awaits the session; start, preheat and mode cycling
    /// return early while it is set.
    /// </summary>
    private bool _isStopping;
    private MenuPopupWindow? _menuWindow;
    /// <summary>
    /// Raised on every raw key-down the hotkey manager reports, separately from the start and stop
    /// callbacks.
    /// </summary>
    public event System.Action? OnHotkeyPressed;
    /// <summary>
    /// Frees the native handle that Bitmap.GetHicon allocates in CreateTrayIcon.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr handle);

    private static void AppLog(string msg) { }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        AppLog("OnStartup BEGIN");

        // Single instance — if already running, send URL via pipe and exit
        bool isFirst;
        // initiallyOwned is true, so the process that creates the named mutex also owns it;
        // isFirst reports whether this call created it.
        _singleInstanceMutex = new System.Threading.Mutex(true, "PrivaDor_SingleInstance", out isFirst);
        if (!isFirst)
        {
            var args = Environment.GetCommandLineArgs();
            // Only the first argument is checked, and only when it starts with the scheme prefix;
            // any other second launch just exits.
            if (args.Length > 1 && args[1].StartsWith("privador://"))
            {
                // Waits up to 3000 ms for the first instance's pipe server. A failed connect or
                // write is ignored, and this instance still shuts down.
                try { using var pipe = new System.IO.Pipes.NamedPipeClientStream(".", "PrivaDorPipe", System.IO.Pipes.PipeDirection.Out); pipe.Connect(3000);
                    using var writer = new System.IO.StreamWriter(pipe); writer.Write(args[1]); writer.Flush(); } catch { }
            }
            Shutdown();
            return;
        }

        // Start pipe server for second instance
        StartPipeServer();
        // Runs on every start, so the registered command follows the exe's current location.
        RegisterUrlScheme();

        // Process any URL passed at startup
        var startArgs = Environment.GetCommandLineArgs();
        // The URL is handled without awaiting, so startup continues while it runs.
        if (startArgs.Length > 1 && startArgs[1].StartsWith("privador://"))
            _ = HandleUrlSchemeAsync(startArgs[1]);

        // Closing onboarding, sign-in or popup windows does not end the process; only an explicit
        // Shutdown call does.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // Sync auth session to state
        _authManager.SyncToAppState(_state);

        // Anonymous quota: use per-device UUID if not logged in
        if (_state.UserId == null)
        {
            // A signed-out user gets a per-device ID that is generated once and reused on later
            // starts, so anonymous usage is counted against the same ID across runs.
            var anonId = Utilities.AppSettings.Get("anonUserId");
            if (string.IsNullOrEmpty(anonId))
            {
                // The "N" format writes the GUID as 32 hex digits with no hyphens.
                anonId = "anon_" + Guid.NewGuid().ToString("N");
                Utilities.AppSettings.Set("anonUserId", anonId);
            }
            _state.UserId = anonId;
        }

        // Fetch quota for the current user ID
        _ = FetchQuotaAsync(_state.UserId);

        // Create hidden message pump window for WPF Dispatcher
        var hiddenWindow = new System.Windows.Window
        {
            Width = 0, Height = 0,
            WindowStyle = WindowStyle.None,
            ShowInTaskbar = false,
            ShowActivated = false,
            Visibility = Visibility.Hidden
        };
        // Showing and then hiding creates the window's native handle while leaving nothing on
        // screen.
        hiddenWindow.Show();
        hiddenWindow.Hide();
        AppLog("Hidden window created for message pump");

        // Tray icon
        _trayIcon = new TaskbarIcon
        {
            ToolTipText = "PrivaDor",
            Icon = CreateTrayIcon()
        };
        // A TaskbarIcon made in code only appears once created; false: no efficiency mode.
        _trayIcon.ForceCreate(false);
        // Left and right clicks both toggle the same popup.
        _trayIcon.TrayLeftMouseDown += (_, _) => ToggleMenuPopup();
        _trayIcon.TrayRightMouseDown += (_, _) => ToggleMenuPopup();

        // Hotkey manager
        _hotkeyManager = new HotkeyManager
        {
            OnPreheat = PreheatSession,
            OnCycleMode = CycleMode,
            OnRecordStart = () => { _ = StartRecordingAsync(); },
            OnRecordStop = () => { _ = StopRecordingAsync(); }
        };
        // Assigned after the initializer and called for every raw key press, not only for start or
        // stop.
        _hotkeyManager.OnRawKeyDown = () => { OnHotkeyPressed?.Invoke(); };
        _hotkeyManager.Start();
        AppLog("Hotkey manager started (Ctrl+`)");

        // Listen for mode changes to update icon
        _state.PropertyChanged += (_, args) =>
        {
            // Only mode and recording changes alter the icon color, so other property changes skip
            // the redraw.
            if (args.PropertyName is nameof(AppState.CurrentMode) or nameof(AppState.IsRecording))
            {
                // Each icon owns a native handle, so the one replaced is released.
                var previous = _trayIcon.Icon;
                _trayIcon.Icon = CreateTrayIcon();
                previous?.Dispose();
            }
        };

        // Show onboarding on first run
        if (!Utilities.AppSettings.GetBool("onboardingComplete"))
        {
            // The callback clears _menuWindow, so the next tray click builds a new popup instead
            // of reusing the old one.
            var onboarding = new OnboardingWindow(_state, _authManager, () => _menuWindow = null);
            onboarding.Show();
        }

        // Always-visible floating pill
        _pill = new FloatingPillWindow(_state, this);
        _pill.SetHotkeyName(_hotkeyManager?.ActiveHotkey ?? "");
        _pill.Show();
        AppLog($"Floating pill shown, hotkey={_hotkeyManager?.ActiveHotkey}");

        // If Win+Ctrl didn't work after 8 seconds, show conflict dialog
        if (_hotkeyManager?.ActiveHotkey == "Win+Ctrl")
        {
            // Captured by both lambdas: the hotkey callback sets it, and the delayed task reads it
            // after 8 s.
            var received = false;
            _hotkeyManager.OnFirstHotkeyReceived += () => received = true;
            _ = Task.Run(async () =>
            {
                await Task.Delay(8000);
                if (!received)
                {
                    // The dialog must be built on the UI thread, so the background task marshals
                    // through the Dispatcher; ShowDialog blocks that call until the dialog closes.
                    Dispatcher.Invoke(() =>
                    {
                        var dialog = new HotkeyConflictDialog();
                        // A cancelled dialog (false or null result) leaves the current hotkey
                        // unchanged.
                        if (dialog.ShowDialog() == true)
                        {
                            if (dialog.ChosenHotkey == "Ctrl+`")
                            {
                                _hotkeyManager.SwitchHotkey("Ctrl+`");
                                _pill?.SetHotkeyName("Ctrl+`");
                                AppLog("Switched to Ctrl+` after conflict");
                                return;
                            }
                            // If still Win+Ctrl, retry
                            _hotkeyManager.SwitchHotkey("Win+Ctrl");
                            AppLog("Retrying Win+Ctrl after user fix");
                        }
                    });
                }
            });
        }

        // Check for updates after 5 seconds
        _ = Task.Run(async () =>
        {
            // The update check begins 5 s after startup and runs off the UI thread.
            await Task.Delay(5000);
            // CheckAsync returns null on any error or when the server version is not newer, so no
            // prompt appears in those cases.
            var update = await AutoUpdater.CheckAsync();
            if (update != null)
            {
                // The message box is shown on the UI thread; only a Yes answer opens the download
                // URL.
                Dispatcher.Invoke(() =>
                {
                    var result = System.Windows.MessageBox.Show(
                        $"PrivaDor {update.Version} is available (you have {AutoUpdater.CurrentVersion}).\n\nUpdate now?",
                        "PrivaDor Update",
                        System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Information);
                    if (result == System.Windows.MessageBoxResult.Yes)
                    {
                        AutoUpdater.OpenDownloadPage(update.DownloadUrl);
                    }
                });
            }
        });
    }

    protected override void OnExit(ExitEventArgs e)
    {
        AppLog("OnExit called");
        // Disposes the hotkey manager and tray icon before the base handler runs.
        _hotkeyManager?.Dispose();
        _trayIcon?.Dispose();
        base.OnExit(e);
    }

    // MARK: - Menu Popup

    private void ToggleMenuPopup()
    {
        // A visible popup is hidden rather than closed, so the same instance is shown again on the
        // next click.
        if (_menuWindow?.IsVisible == true)
        {
            _menuWindow.Hide();
            return;
        }

        // Created lazily on the first click that finds no existing window.
        _menuWindow ??= new MenuPopupWindow(_state, _authManager, this);
        _menuWindow.ShowNearTray();
    }

    // MARK: - Session management

    private void PreheatSession()
    {
        // Preheat is skipped while recording or stopping, and also when a session already exists,
        // so a warmed session is never replaced.
        if (_state.IsRecording || _isStopping) return;
        if (_session != null) return;

        _session = new TranscriptionSession(_state);
        // Preheats for the mode current at this moment; CycleMode drops the session so a later
        // preheat or start uses the new mode.
        _session.Preheat(_state.CurrentMode);
    }

    private void CycleMode()
    {
        if (_state.IsRecording || _isStopping) return;

        // Dropping the session forces the next preheat or start to build one for the new mode.
        _session = null;
        // Setting CurrentMode raises PropertyChanged, which redraws the tray icon in the new
        // mode's color.
        _state.CurrentMode = _state.CurrentMode.Next();
    }

    private async Task StartRecordingAsync()
    {
        AppLog($"StartRecordingAsync: isRecording={_state.IsRecording} isStopping={_isStopping}");
        // A start request during a recording or an in-progress stop is dropped.
        if (_state.IsRecording || _isStopping) return;

        // Read once, so the quota check and StartAsync use the same mode.
        var mode = _state.CurrentMode;

        // Quota check — before any recording
        if (_state.UserQuota != null && !_state.UserQuota.CanRecord(mode))
        {
            // When the cached quota blocks this mode there are three outcomes: anonymous users get
            // sign-in, Free users get the upgrade window, and other plans get a quota refresh. No
            // recording starts in any of them.
            if (!_authManager.IsAuthenticated)
            {
                AppLog("Anonymous quota exceeded — show login");
                // ShowDialog blocks until sign-in closes; quota is then re-fetched for whatever
                // UserId the state holds after sign-in.
                Dispatcher.Invoke(() =>
                {
                    var signIn = new PrivaDor.UI.SignInWindow(_state, _authManager);
                    signIn.ShowDialog();
                    if (_authManager.IsAuthenticated)
                        _ = FetchQuotaAsync(_state.UserId);
                });
            }
            else if (_state.UserPlan == UserPlan.Free)
            {
                AppLog("Quota exceeded — show upgrade");
                Dispatcher.Invoke(() =>
                {
                    new QuotaExceededWindow(_state.UserId).Show();
                });
            }
            else
            {
                // Paid user but quota state seems stale — refresh
                AppLog("Paid user quota stale — refreshing");
                if (!string.IsNullOrEmpty(_state.UserId))
                    await FetchQuotaAsync(_state.UserId);
            }
            // Returning here means no session is created; the user must trigger recording again
            // after signing in, upgrading or refreshing.
            return;
        }

        // The target window must be captured before any PrivaDor window takes focus, or the text
        // would be typed into the app itself.
        TextInserter.Shared.SaveForegroundWindow(); // Save before PrivaDor takes focus

        // A preheated session is reused; otherwise a new one is created for this start.
        _session ??= new TranscriptionSession(_state);

        try
        {
            AppLog($"Starting session: mode={mode}");
            await _session.StartAsync(mode);
            AppLog("Session started OK");
        }
        catch (LoginRequiredException)
        {
            AppLog("Login required — showing sign in window");
            // Each failure path drops the session, so the next start builds a fresh one.
            _session = null;
            _state.IsRecording = false;
            Dispatcher.Invoke(() =>
            {
                var signIn = new SignInWindow(_state, _authManager);
                signIn.ShowDialog();
                // After login, refresh quota from server (don't trust locally cached "Free")
                if (_authManager.IsAuthenticated)
                    _ = FetchQuotaAsync(_state.UserId);
            });
        }
        catch (QuotaExceededException)
        {
            AppLog("Quota exceeded");
            _session = null;
            _state.IsRecording = false;
            Dispatcher.Invoke(() =>
            {
                new PrivaDor.UI.QuotaExceededWindow(_state.UserId).Show();
            });
        }
        catch (Exception ex)
        {
            AppLog($"StartRecordingAsync ERROR: {ex.Message}");
            _session = null;
            // Shown on the pill and cleared 4 s later by DismissErrorAfterDelay.
            _state.ErrorMessage = "Something went wrong. Please try again.";
            DismissErrorAfterDelay();
        }
    }

    private async Task StopRecordingAsync()
    {
        // Only one stop runs at a time, and a stop without an active recording is ignored.
        if (!_state.IsRecording || _isStopping) return;

        // Set before the await, so start, preheat and mode cycling are blocked until the stop
        // completes.
        _isStopping = true;

        try
        {
            // Exceptions from StopAsync are swallowed, so the session is still cleared and
            // _isStopping still reset afterward.
            if (_session != null)
                await _session.StopAsync();
        }
        catch { }

        _session = null;
        _isStopping = false;
    }

    // MARK: - Floating Pill

    private FloatingPillWindow? _pill;
    public async Task StartRecordingFromPill() { await StartRecordingAsync(); }
    /// <summary>
    /// After a pill-triggered stop, the hotkey manager's own state is reset as well.
    /// </summary>
    public async Task StopRecordingFromPill() { await StopRecordingAsync(); _hotkeyManager?.ResetState(); }

    public async Task StartListeningAsync()
    {
        if (_state.IsMeetingActive) return;
        // 32 characters, leaving out I, O, 0 and 1.
        var chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        // Each of the 6 characters is drawn with RandomNumberGenerator.GetInt32(32), giving 32^6
        // (1,073,741,824) possible codes.
        var roomCode = new string(Enumerable.Range(0, 6).Select(_ => chars[RandomNumberGenerator.GetInt32(chars.Length)]).ToArray());

        _meetingSession = new MeetingSession(_state);
        try
        {
            // The browser opens only after the meeting starts; if StartAsync throws, the flag is
            // reset and no page opens.
            await _meetingSession.StartAsync(roomCode);
            var lang = _state.ListenLanguage;
            // Opens the live room page as host in the listen language; UseShellExecute hands the
            // URL to the default browser.
            Process.Start(new ProcessStartInfo($"{ApiClient.BaseUrl}/live/{roomCode}?host&lang={lang}") { UseShellExecute = true });
        }
        catch
        {
            _state.IsMeetingActive = false;
            _state.ErrorMessage = "Failed to start Listen mode.";
            DismissErrorAfterDelay();
            _meetingSession = null;
        }
    }

    public async Task StopListeningAsync()
    {
        if (!_state.IsMeetingActive) return;
        try
        {
            PrivaDorSoundPlayer.Shared.PlayStop();
            // Duration is copied before the meeting is stopped, since stopping may change the live
            // state; subtitles after, since stopping adds the last finals and buffered remainder.
            var duration = _state.MeetingDuration;

            // StopAsync finds the meeting still active and clears the flag itself at its end.
            if (_meetingSession != null)
                await _meetingSession.StopAsync();
            _meetingSession = null;
            var subtitles = _state.MeetingSubtitles.ToList();

            // Save listen transcript locally and upload to cloud
            if (_state.SaveListenRecords && subtitles.Count > 0)
            {
                // The transcript is saved only when saving is enabled and at least one subtitle
                // exists; the cloud upload also needs a user ID.
                TranscriptStore.Shared.Save(DateTime.Now, duration, subtitles);
                if (_state.UserId != null)
                    TranscriptStore.Shared.UploadToCloud(_state.UserId, DateTime.Now, duration, subtitles);
            }
        }
        catch (Exception ex)
        {
            AppLog($"StopListeningAsync error: {ex}");
            // On failure the meeting state is cleared, so a new Listen session can start.
            _state.IsMeetingActive = false;
            _meetingSession = null;
        }
    }

    /// <summary>
    /// Falls back to "Ctrl+`" when no hotkey manager exists.
    /// </summary>
    public string GetActiveHotkey() => _hotkeyManager?.ActiveHotkey ?? "Ctrl+`";

    /// <summary>
    /// Returns false when no hotkey manager exists; otherwise returns whatever SwitchHotkey
    /// reports.
    /// </summary>
    public bool SwitchHotkey(string name) => _hotkeyManager?.SwitchHotkey(name) ?? false;

    public string[] GetHotkeyPresets() => new[] { "Ctrl+`", "Win+Ctrl" };

    /// <summary>
    /// Clears ErrorMessage 4 s later, whatever it holds at that point; the same field also carries
    /// the upgrade notice.
    /// </summary>
    private void DismissErrorAfterDelay()
    {
        _ = Task.Run(async () =>
        {
            await Task.Delay(4000);
            _state.ErrorMessage = null;
        });
    }

    /// <summary>
    /// Any failure, whether network or parsing, leaves the previous plan and quota in place.
    /// </summary>
    private async Task FetchQuotaAsync(string userId)
    {
        try
        {
            var resp = await QuotaEndpoint.FetchAsync(userId);
            // The plan is applied and persisted only when the raw string maps to a known plan;
            // otherwise the earlier plan stays.
            var plan = UserPlanExtensions.FromRawValue(resp.Plan);
            if (plan != null)
            {
                _state.UserPlan = plan.Value;
                AppSettings.Set("userPlan", resp.Plan);
            }

            // Rebuilt from the response using the plan set above, so an unrecognised plan string
            // keeps the earlier plan inside the quota as well.
            _state.UserQuota = new UserQuota
            {
                TotalSeconds = resp.TotalSeconds,
                MonthlySeconds = resp.MonthlySeconds,
                ModeSeconds = new ModeSeconds
                {
                    Direct = resp.ModeSeconds.Direct,
                    Translate = resp.ModeSeconds.Translate,
                    Polish = resp.ModeSeconds.Polish
                },
                Plan = _state.UserPlan,
                MonthKey = resp.MonthKey,
                Registered = resp.Registered,
                AnonLimit = resp.AnonLimit,
                RemainingSecondsFromServer = resp.RemainingSeconds,
            };
        }
        catch { }
    }

    private void StartPipeServer()
    {
        _ = Task.Run(async () =>
        {
            // One client per iteration: the client writes one URL and closes, which ends
            // ReadToEndAsync. A new server stream then waits for the next client.
            while (true)
            {
                try
                {
                    using var pipe = new NamedPipeServerStream("PrivaDorPipe", PipeDirection.In);
                    await pipe.WaitForConnectionAsync();
                    using var reader = new StreamReader(pipe);
                    var url = await reader.ReadToEndAsync();
                    if (!string.IsNullOrEmpty(url))
                    {
                        // Handed to the UI thread without awaiting the returned task, so the loop
                        // returns to waiting straight away.
                        Dispatcher.Invoke(() => HandleUrlSchemeAsync(url));
                    }
                }
                catch { }
            }
        });
    }

    /// <summary>
    /// The payment page returns to privador://payment-success; Windows hands that URL to this exe
    /// only while the scheme is registered, so it is written for the current user at every start.
    /// </summary>
    private static void RegisterUrlScheme()
    {
        // ProcessPath can be null; in that case nothing is registered.
        var exe = Environment.ProcessPath;
        if (exe is null) return;
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\privador");
        // The default value names the URL type, and the empty "URL Protocol" value marks the key
        // as a URL handler for the shell.
        key.SetValue("", "URL:PrivaDor");
        key.SetValue("URL Protocol", "");
        using var command = key.CreateSubKey(@"shell\open\command");
        // The shell replaces %1 with the full URL, which arrives as args[1] in OnStartup.
        command.SetValue("", $"\"{exe}\" \"%1\"");
    }

    private async Task HandleUrlSchemeAsync(string urlString)
    {
        try
        {
            AppLog($"URL scheme received: {urlString}");
            var uri = new Uri(urlString);
            if (uri.Host != "payment-success") return;

            // Splits the query on & and each pair on its first =, dropping pairs without =. For
            // example, "?orderId=A1&plan=pro" gives orderId→A1 and plan→pro. A repeated key makes
            // ToDictionary throw, which lands in the outer catch.
            var queryParams = uri.Query.TrimStart('?').Split('&')
                .Select(p => p.Split('=', 2))
                .Where(p => p.Length == 2)
                .ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));

            queryParams.TryGetValue("orderId", out var orderId);
            queryParams.TryGetValue("plan", out var plan);

            // With an order ID, any status other than "paid" ends here; if the status check itself
            // throws, the flow continues to the quota refresh.
            if (!string.IsNullOrEmpty(orderId))
            {
                try
                {
                    var status = await OrderEndpoint.CheckStatusAsync(orderId);
                    if (status.Status != "paid") return;
                }
                catch { }
            }

            if (!string.IsNullOrEmpty(_state.UserId))
                await FetchQuotaAsync(_state.UserId);

            // "basic" displays as Plus and "pro" as Pro; any other value displays as given, and a
            // missing plan displays as Plus.
            var planName = plan switch { "basic" => "Plus", "pro" => "Pro", _ => plan ?? "Plus" };
            _state.ErrorMessage = $"Upgraded to {planName}!";
            DismissErrorAfterDelay();
        }
        catch (Exception ex)
        {
            AppLog($"HandleUrlScheme error: {ex.Message}");
        }
    }

    // MARK: - Tray icon

    private System.Drawing.Icon CreateTrayIcon()
    {
        // While recording, the icon is LimeGreen regardless of mode.
        var color = _state.IsRecording ? Color.LimeGreen : _state.CurrentMode switch
        {
            TranscriptionMode.Direct => Color.FromArgb(74, 222, 128),    // green
            TranscriptionMode.Translate => Color.FromArgb(45, 212, 191),  // teal
            TranscriptionMode.Polish => Color.FromArgb(163, 230, 53),     // lime
            _ => Color.Gray
        };

        using var bitmap = new Bitmap(32, 32);
        using var g = Graphics.FromImage(bitmap);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        // Rounded square background
        using var brush = new SolidBrush(color);
        using var path = new System.Drawing.Drawing2D.GraphicsPath();
        var radius = 6;
        // Four quarter arcs of radius 6, starting top-left at 180° and going clockwise around the
        // 32×32 bitmap; CloseFigure joins them with straight edges.
        path.AddArc(0, 0, radius * 2, radius * 2, 180, 90);
        path.AddArc(32 - radius * 2, 0, radius * 2, radius * 2, 270, 90);
        path.AddArc(32 - radius * 2, 32 - radius * 2, radius * 2, radius * 2, 0, 90);
        path.AddArc(0, 32 - radius * 2, radius * 2, radius * 2, 90, 90);
        path.CloseFigure();
        g.FillPath(brush, path);

        // EarPods — bold filled icon
        using var thickPen = new System.Drawing.Pen(Color.White, 2f);
        using var thickBrush = new System.Drawing.SolidBrush(Color.White);

        float cx = 16;
        // Pod — filled oval
        g.FillEllipse(thickBrush, cx - 4, 6, 8, 11);
        // Wire arc — U shape from behind
        g.DrawArc(thickPen, cx - 6, 8, 12, 14, 0, 180);
        g.DrawLine(thickPen, cx, 22, cx, 25); // wire down from pod
        g.DrawLine(thickPen, cx - 4, 25, cx + 4, 25); // connect at bottom

        // GetHicon allocates a native handle. The Icon is cloned so it stays valid after
        // DestroyIcon frees that handle.
        var hicon = bitmap.GetHicon();
        var icon = (System.Drawing.Icon)System.Drawing.Icon.FromHandle(hicon).Clone();
        DestroyIcon(hicon);

        return icon;
    }
}
