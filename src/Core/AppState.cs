using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using PrivaDor.Models;

namespace PrivaDor.Core;

/// <summary>
/// The app's live state, shared by App, the sessions and the windows. Values live in memory only;
/// what must survive a restart is kept by AuthManager and AppSettings.
/// </summary>
public class AppState : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Raises PropertyChanged only on a real change, using the caller's property name. The result
    /// lets a setter also announce the properties derived from it.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        // Strings compare by value here. An equal value raises no event.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    // ── User ──
    private string? _userId;
    private bool _isAuthenticated;
    private string? _userName;
    private UserPlan _userPlan;
    private UserQuota? _userQuota;

    public string? UserId { get => _userId; set => Set(ref _userId, value); }
    public bool IsAuthenticated { get => _isAuthenticated; set => Set(ref _isAuthenticated, value); }
    public string? UserName { get => _userName; set => Set(ref _userName, value); }
    public UserPlan UserPlan { get => _userPlan; set => Set(ref _userPlan, value); }
    public UserQuota? UserQuota { get => _userQuota; set => Set(ref _userQuota, value); }

    // ── Recording ──
    private TranscriptionMode _currentMode;
    private bool _isRecording;
    private bool _isPolishing;
    private bool _isPolishPlus;
    private string _currentTranscript = "";
    private string _partialTranscript = "";
    private TimeSpan _recordingDuration;
    private float _audioLevel;
    private string? _errorMessage;

    public TranscriptionMode CurrentMode { get => _currentMode; set => Set(ref _currentMode, value); }
    public bool IsRecording { get => _isRecording; set => Set(ref _isRecording, value); }
    public bool IsPolishing { get => _isPolishing; set => Set(ref _isPolishing, value); }
    public bool IsPolishPlus { get => _isPolishPlus; set => Set(ref _isPolishPlus, value); }
    public TimeSpan RecordingDuration { get => _recordingDuration; set => Set(ref _recordingDuration, value); }
    public float AudioLevel { get => _audioLevel; set => Set(ref _audioLevel, value); }
    public string? ErrorMessage { get => _errorMessage; set => Set(ref _errorMessage, value); }

    public string CurrentTranscript
    {
        get => _currentTranscript;
        // DisplayTranscript has no field of its own, so its change is announced here and in
        // PartialTranscript. Anything else it reads would need the same.
        set { if (Set(ref _currentTranscript, value)) OnPropertyChanged(nameof(DisplayTranscript)); }
    }

    public string PartialTranscript
    {
        get => _partialTranscript;
        set { if (Set(ref _partialTranscript, value)) OnPropertyChanged(nameof(DisplayTranscript)); }
    }

    /// <summary>The finals so far followed by the words still being recognised.</summary>
    public string DisplayTranscript => CurrentTranscript + PartialTranscript;

    // ── Preferences ──
    private bool _soundEnabled = true;
    // Off by default: the menu's noise CheckBox is never set from the state and starts unchecked.
    private bool _noiseCancellation;
    private string _translateTargetLanguage = "en";
    /// <summary>
    /// The two-letter code of the UI culture, for example "de" under de-DE.
    /// </summary>
    private string _listenLanguage = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
    private bool _saveListenRecords = true;

    public bool SoundEnabled { get => _soundEnabled; set => Set(ref _soundEnabled, value); }
    public bool NoiseCancellation { get => _noiseCancellation; set => Set(ref _noiseCancellation, value); }
    public string TranslateTargetLanguage { get => _translateTargetLanguage; set => Set(ref _translateTargetLanguage, value); }
    public string ListenLanguage { get => _listenLanguage; set => Set(ref _listenLanguage, value); }
    public bool SaveListenRecords { get => _saveListenRecords; set => Set(ref _saveListenRecords, value); }

    // ── Listen ──
    private bool _isMeetingActive;
    private TimeSpan _meetingDuration;
    private string _meetingPartialMic = "";
    private string _meetingPartialSys = "";

    public bool IsMeetingActive { get => _isMeetingActive; set => Set(ref _isMeetingActive, value); }
    public TimeSpan MeetingDuration { get => _meetingDuration; set => Set(ref _meetingDuration, value); }
    /// <summary>
    /// A plain list that never changes identity. Adding or removing subtitles raises no
    /// PropertyChanged, so readers learn of them some other way.
    /// </summary>
    public List<MeetingSubtitle> MeetingSubtitles { get; } = new();
    public string MeetingPartialMic { get => _meetingPartialMic; set => Set(ref _meetingPartialMic, value); }
    public string MeetingPartialSys { get => _meetingPartialSys; set => Set(ref _meetingPartialSys, value); }
}
