/*
 * Runs a meeting in which both the microphone and the system audio are transcribed, each over its
 * own Soniox socket with its own key. StartAsync fetches the keys, starts both captures, connects
 * the sockets, and then launches five background tasks: a duration timer, two send loops that move
 * audio chunks from the capture channels to the sockets, and two receive loops that turn results
 * into subtitles in the shared AppState. Mic finals are shown as spoken, while system finals are
 * gathered into sentence-sized pieces and translated into the listen language. StopAsync undoes
 * this in order: stop capture, finalize and disconnect the sockets, drain the receive loops,
 * cancel the token, then report usage.
 */
using PrivaDor.Models;
using PrivaDor.Network;
using PrivaDor.Utilities;

namespace PrivaDor.Core;

/// <summary>
/// Manages a meeting session: captures system audio + mic,
/// transcribes both streams, translates system audio, and feeds subtitles to the overlay.
/// </summary>
public class MeetingSession
{
    private readonly AppState _state;
    /// <summary>
    /// Mic audio and system audio are separate pipelines end to end: one capture source and one
    /// socket each, so their transcripts never mix.
    /// </summary>
    private readonly AudioEngine _micEngine = new();
    private readonly SystemAudioCapture _systemCapture = new();
    private readonly SonioxWebSocket _micSocket = new();
    private readonly SonioxWebSocket _sysSocket = new();

    private CancellationTokenSource? _cts;
    private Task? _micAudioTask;
    private Task? _sysAudioTask;
    private Task? _micTranscriptionTask;
    private Task? _sysTranscriptionTask;
    private Task? _timerTask;
    private DateTime? _recordingStartTime;
    /// <summary>
    /// Holds system-audio final text that has not yet reached a sentence end or the length limit;
    /// only the system receive loop and its end-of-stream flush touch it.
    /// </summary>
    private string _sysTranslateBuffer = "";

    public string? RoomCode { get; private set; }

    public MeetingSession(AppState state)
    {
        _state = state;
    }

    /// <summary>
    /// Speaker label for the user's own subtitles and the live-room publishes.
    /// </summary>
    private string MyName => _state.UserName ?? "You";

    /// <summary>
    /// Start a meeting session: begin capturing system audio + mic.
    /// </summary>
    public async Task StartAsync(string roomCode)
    {
        RoomCode = roomCode;

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        var userId = _state.UserId ?? "anonymous";
        var plan = _state.UserPlan;
        // Use the same Direct pool key for both streams.
        var micKeyTask = SessionEndpoint.GetKeyAsync(userId, plan, TranscriptionMode.Direct);
        // Both requests are started before either is awaited, so the two key lookups run at the
        // same time.
        var sysKeyTask = SessionEndpoint.GetKeyAsync(userId, plan, TranscriptionMode.Direct);
        var micKey = await micKeyTask;
        var sysKey = await sysKeyTask;

        // Start audio engines
        _micEngine.NoiseCancellationEnabled = _state.NoiseCancellation;
        // From here on, mic frames go into the engine's pre-buffer, not its channel, until
        // FlushBuffer is called below.
        _micEngine.Start();
        _systemCapture.Start();

        // Update state
        _state.IsMeetingActive = true;
        _state.MeetingDuration = TimeSpan.Zero;
        _state.MeetingSubtitles.Clear();
        _recordingStartTime = DateTime.UtcNow;

        // Start duration timer
        _timerTask = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                // Duration is recomputed from the start time on each tick, not summed per tick, so
                // late ticks cause no drift; cancellation ends the loop by throwing out of
                // Task.Delay.
                await Task.Delay(1000, ct);
                if (_recordingStartTime.HasValue)
                    _state.MeetingDuration = DateTime.UtcNow - _recordingStartTime.Value;
            }
        }, ct);

        // Connect both WebSockets
        var micResults = _micSocket.Connect(micKey, Language.SystemLanguageHints, null);
        // Only the mic stream gets the system language hints; the system stream is sent with an
        // empty hint list.
        var sysResults = _sysSocket.Connect(sysKey, Array.Empty<string>(), null);

        // Audio send loop: mic
        _micEngine.FlushBuffer();
        // FlushBuffer has already moved the pre-buffered frames into the channel, which holds at
        // most 50 chunks and drops the oldest. So if 70 chunks were buffered since Start, only the
        // last 50 are there for this loop to send.
        _micAudioTask = Task.Run(async () =>
        {
            // Stream is null once the engine is stopped, because Stop sets the channel to null;
            // the loop then ends when that channel is completed.
            if (_micEngine.Stream == null) return;
            await foreach (var chunk in _micEngine.Stream.ReadAllAsync(ct))
            {
                _micSocket.SendAudio(chunk);
            }
        }, ct);

        // Audio send loop: system
        _sysAudioTask = Task.Run(async () =>
        {
            if (_systemCapture.AudioStream == null) return;
            await foreach (var chunk in _systemCapture.AudioStream.ReadAllAsync(ct))
            {
                _sysSocket.SendAudio(chunk);
            }
        }, ct);

        // Transcript receive loop: mic — just log as original text
        _micTranscriptionTask = Task.Run(async () =>
        {
            await foreach (var result in micResults.ReadAllAsync(ct))
            {
                switch (result)
                {
                    case TranscriptionResult.Final final:
                        var text = final.Text.Trim();
                        if (string.IsNullOrEmpty(text)) break;
                        // A final replaces the in-progress text, so the partial line is cleared
                        // before the finished subtitle is added.
                        _state.MeetingPartialMic = "";

                        var sub = new MeetingSubtitle { Speaker = MyName, OriginalText = text, IsFinal = true };
                        _state.MeetingSubtitles.Add(sub);
                        LiveRoomEndpoint.Publish(roomCode, MyName, text, "auto");
                        break;

                    case TranscriptionResult.Partial partial:
                        _state.MeetingPartialMic = partial.Text;
                        break;
                }
            }
        }, ct);

        // Transcript receive loop: system — translate into the listen language
        _sysTranscriptionTask = Task.Run(async () =>
        {
            await foreach (var result in sysResults.ReadAllAsync(ct))
            {
                switch (result)
                {
                    case TranscriptionResult.Final final:
                        var text = final.Text.Trim();
                        if (string.IsNullOrEmpty(text)) break;
                        _state.MeetingPartialSys = "";

                        // Trimmed finals are joined with no separator. The buffer is sent when it
                        // ends in a sentence mark or newline, or once it reaches 25 characters;
                        // for example, "Hello" then "there." flushes on the trailing period.
                        _sysTranslateBuffer += text;
                        // Delimiters: sentence-end (。.!?！？\n) OR safety net at 25 chars
                        if (_sysTranslateBuffer.Length > 0 &&
                            "。.!?！？\n".Contains(_sysTranslateBuffer[^1]) ||
                            _sysTranslateBuffer.Length >= 25)
                        {
                            var toTranslate = _sysTranslateBuffer;
                            _sysTranslateBuffer = "";

                            // With no listen language set, no translation is requested, and the
                            // subtitle carries only the original text.
                            string? translated = null;
                            var listenLang = _state.ListenLanguage;
                            if (!string.IsNullOrEmpty(listenLang))
                            {
                                // The translation is awaited inside the loop, so results that
                                // arrive meanwhile wait in the channel until it returns.
                                translated = await TranslateEndpoint.TranslateAsync(
                                    toTranslate, listenLang, _state.UserId ?? "anonymous");
                            }

                            var sysSub = new MeetingSubtitle
                            {
                                Speaker = "Others",
                                OriginalText = toTranslate,
                                TranslatedText = translated,
                                IsFinal = true
                            };
                            _state.MeetingSubtitles.Add(sysSub);
                            // The live room gets the original text, not the translation.
                            LiveRoomEndpoint.Publish(roomCode, "Others", toTranslate, "auto");
                        }
                        break;

                    case TranscriptionResult.Partial partial:
                        _state.MeetingPartialSys = partial.Text;
                        break;
                }
            }

            // Flush remaining buffer when the results channel closes
            if (_sysTranslateBuffer.Length > 0)
            {
                // This remainder is shown locally only; unlike in-loop pieces, it is not published
                // to the room.
                var remaining = _sysTranslateBuffer;
                _sysTranslateBuffer = "";

                string? translated = null;
                var listenLang = _state.ListenLanguage;
                if (!string.IsNullOrEmpty(listenLang))
                {
                    translated = await TranslateEndpoint.TranslateAsync(
                        remaining, listenLang, _state.UserId ?? "anonymous");
                }

                var sysSub = new MeetingSubtitle
                {
                    Speaker = "Others",
                    OriginalText = remaining,
                    TranslatedText = translated,
                    IsFinal = true
                };
                _state.MeetingSubtitles.Add(sysSub);
            }
        }, ct);
    }

    /// <summary>
    /// Stop the meeting session and clean up.
    /// </summary>
    public async Task StopAsync()
    {
        // Without an active meeting this returns at once; the flag is cleared only at the very
        // end.
        if (!_state.IsMeetingActive) return;

        // Read before the finalize wait, which the timer would otherwise count as usage.
        var duration = _state.MeetingDuration;
        // Stopping the mic engine completes its channel, which ends the mic send loop's
        // ReadAllAsync.
        _micEngine.Stop();
        _systemCapture.Stop();

        // The sockets are finalized one after the other, not in parallel.
        await _micSocket.FinalizeAndWaitAsync();
        await _sysSocket.FinalizeAndWaitAsync();

        // Disconnect completes the result channels, so the receive loops read every final, the
        // system loop shows its buffered remainder, and then they end.
        _micSocket.Disconnect();
        _sysSocket.Disconnect();

        // Wait for remaining results
        try
        {
            // Failures of the receive loops are swallowed, so shutdown always goes on to
            // cancellation and usage reporting.
            if (_micTranscriptionTask != null) await _micTranscriptionTask;
        }
        catch { }
        try
        {
            if (_sysTranscriptionTask != null) await _sysTranscriptionTask;
        }
        catch { }

        // Cancelled only once the results are read; this ends the duration timer.
        _cts?.Cancel();

        // Report usage
        if (_state.UserId != null && duration.TotalSeconds > 0)
        {
            // Fire-and-forget: StopAsync does not wait for the report, and any failure is
            // discarded. Twice the elapsed seconds are reported, so a 90 s meeting reports 180.
            _ = Task.Run(async () =>
            {
                try
                {
                    await UsageEndpoint.ReportAsync(
                        _state.UserId, duration.TotalSeconds * 2, TranscriptionMode.Direct);
                }
                catch { }
            });
        }

        _state.IsMeetingActive = false;
        // Clearing the start time stops any timer tick that is still pending from updating the
        // duration.
        _recordingStartTime = null;
    }
}
