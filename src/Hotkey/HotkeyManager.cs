using System.Diagnostics;
using System.Runtime.InteropServices;
using PrivaDor.Utilities;

namespace PrivaDor.Hotkey;

/// <summary>
/// Global push-to-talk hotkey through a low-level keyboard hook. Holding the hotkey records, a
/// short tap cycles the mode, and another key pressed during the combination cancels it.
/// </summary>
public class HotkeyManager : IDisposable
{
    public Action? OnPreheat { get; set; }
    public Action? OnCycleMode { get; set; }
    public Action? OnRecordStart { get; set; }
    public Action? OnRecordStop { get; set; }
    public Action? OnRawKeyDown { get; set; }
    public event Action? OnFirstHotkeyReceived;

    public string ActiveHotkey { get; private set; } = DefaultHotkey;

    private const string DefaultHotkey = "Ctrl+`";
    /// <summary>A press held this long is dictation; a shorter one is a tap.</summary>
    private const int HoldThresholdMs = 300;

    // ── Virtual keys ──
    private static readonly int[] CtrlKeys = [0x11, 0xA2, 0xA3];   // VK_CONTROL, VK_LCONTROL, VK_RCONTROL
    private static readonly int[] WinKeys = [0x5B, 0x5C];          // VK_LWIN, VK_RWIN
    private const int VkBacktick = 0xC0;                           // VK_OEM_3

    /// <summary>Each preset is a list of key groups; the hotkey is down while every group has a key held.</summary>
    private static readonly Dictionary<string, int[][]> Presets = new()
    {
        ["Ctrl+`"] = [CtrlKeys, [VkBacktick]],
        ["Win+Ctrl"] = [WinKeys, CtrlKeys],
    };

    private readonly object _gate = new();
    private readonly HashSet<int> _held = new();
    private bool _comboDown;
    private bool _cancelled;
    private bool _recording;
    private bool _firstReceived;
    private int _pressId;
    private SynchronizationContext? _context;

    public void Start()
    {
        // Callbacks touch WPF objects, so the timer's are posted back to the thread that started us.
        _context = SynchronizationContext.Current;
        var saved = AppSettings.Get("hotkey");
        ActiveHotkey = saved != null && Presets.ContainsKey(saved) ? saved : DefaultHotkey;
        InstallHook();
    }

    public bool SwitchHotkey(string name)
    {
        if (!Presets.ContainsKey(name)) return false;
        ActiveHotkey = name;
        AppSettings.Set("hotkey", name);
        ResetState();
        return true;
    }

    /// <summary>Forgets what is held or recording, e.g. after the pill's stop button ended a recording.</summary>
    public void ResetState()
    {
        lock (_gate)
        {
            _held.Clear();
            _comboDown = false;
            _recording = false;
            _cancelled = false;
            _pressId++;
        }
    }

    // ── Key logic ──

    /// <summary>
    /// Takes one key event and raises what it means. Returns true when the event must be swallowed
    /// (the ` of "Ctrl+`", so that it isn't typed).
    /// </summary>
    internal bool HandleKey(int vk, bool down)
    {
        lock (_gate)
        {
            var groups = Presets[ActiveHotkey];
            bool isHotkeyKey = groups.Any(g => g.Contains(vk));
            bool swallow = vk == VkBacktick && isHotkeyKey && (_comboDown || _held.Overlaps(CtrlKeys));

            if (!isHotkeyKey)
            {
                // Another key during the combination: it was a shortcut, not dictation.
                if (down && _comboDown && !_recording)
                {
                    _cancelled = true;
                    _pressId++;
                }
                return false;
            }

            if (down)
            {
                _held.Add(vk);
                if (!_comboDown && groups.All(g => g.Any(_held.Contains)))
                    ComboPressed();
            }
            else
            {
                _held.Remove(vk);
                if (_comboDown && !groups.All(g => g.Any(_held.Contains)))
                    ComboReleased();
            }
            return swallow;
        }
    }

    private void ComboPressed()
    {
        _comboDown = true;
        _cancelled = false;
        int press = ++_pressId;
        OnRawKeyDown?.Invoke();
        if (!_firstReceived)
        {
            _firstReceived = true;
            OnFirstHotkeyReceived?.Invoke();
        }
        OnPreheat?.Invoke();
        _ = Task.Delay(HoldThresholdMs).ContinueWith(_ => Post(() => HoldElapsed(press)));
    }

    private void HoldElapsed(int press)
    {
        lock (_gate)
        {
            if (press != _pressId || !_comboDown || _cancelled) return;
            _recording = true;
            OnRecordStart?.Invoke();
        }
    }

    private void ComboReleased()
    {
        _comboDown = false;
        _pressId++;
        if (_recording)
        {
            _recording = false;
            OnRecordStop?.Invoke();
        }
        else if (!_cancelled)
        {
            OnCycleMode?.Invoke();
        }
    }

    private void Post(Action action)
    {
        if (_context != null) _context.Post(_ => action(), null);
        else action();
    }

    // ── Win32 hook ──

    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_SYSKEYDOWN = 0x0104;

    private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct KBDLLHOOKSTRUCT
    {
        public uint VkCode;
        public uint ScanCode;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? lpModuleName);

    // Kept in a field so the garbage collector doesn't free the delegate Windows calls.
    private LowLevelKeyboardProc? _proc;
    private IntPtr _hook;

    private void InstallHook()
    {
        if (_hook != IntPtr.Zero) return;
        _proc = HookCallback;
        using var module = Process.GetCurrentProcess().MainModule;
        // The hook runs on this thread's message loop, which is App's UI thread.
        _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(module?.ModuleName), 0);
    }

    private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0)
        {
            var info = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
            bool down = wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN;
            if (HandleKey((int)info.VkCode, down)) return 1;
        }
        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    public void Dispose()
    {
        if (_hook != IntPtr.Zero) UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
    }
}
