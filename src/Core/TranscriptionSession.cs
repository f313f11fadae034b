using System.Collections.Concurrent;
using System.Diagnostics;
using PrivaDor.Models;
using PrivaDor.Network;

namespace PrivaDor.Core;

/// <summary>
/// Owns one recording at a time: Start and Stop are guarded by AppState.IsRecording, and every
/// session reuses the same audio engine and WebSocket instances.
/// </summary>
public class TranscriptionSession
{
    private readonly AudioEngine _audioEngine = new();
    private readonly SonioxWebSocket _webSocket = new();

    private CancellationTokenSource? _cts;
    private Task? _audioStreamTask;
    private Task? _transcriptionTask;
    private Task? _timerTask;
    private DateTime? _recordingStartTime;
    /// <summary>
    /// Set by Preheat and consumed once by StartAsync. If the mode changes between preheat and
    /// start, the key fetched for the earlier mode is still used.
    /// </summary>
    private Task<string>? _preheatTask;

    // Background polish pipeline
    private readonly ConcurrentQueue<Task<string>> _polishTasks = new();
    private string _polishBuffer = "";
    /// <summary>
    /// Once the buffer reaches 10 characters it is sent for polish even without a sentence end. For
    /// example, a 12-character final with no punctuation flushes at once.
    /// </summary>
    private const int PolishFlushCharThreshold = 10;

    private readonly AppState _state;

    public TranscriptionSession(AppState state) => _state = state;

    // Pre-warm: fetch Soniox API key ahead of recording
    public void Preheat(TranscriptionMode mode)
    {
        // The user and plan are captured on the calling thread, so the background fetch uses the
        // values current at preheat time.
        string uid = _state.UserId ?? "anonymous";
        UserPlan plan = _state.UserPlan;
        _preheatTask = Task.Run(async () =>
        {
            return await SessionEndpoint.GetKeyAsync(uid, plan, mode);
        });
    }

    public async Task StartAsync(TranscriptionMode mode)
    {
        // A second start while recording is ignored instead of restarting, which keeps the running
        // tasks and token source intact.
        if (_state.IsRecording) return;

        _cts = new CancellationTokenSource();

        // Play start sound immediately (before any blocking work)
        if (_state.SoundEnabled)
            PrivaDorSoundPlayer.Shared.PlayStart();

        // Start audio capture immediately — buffer audio while WebSocket connects
        _audioEngine.NoiseCancellationEnabled = _state.NoiseCancellation;
        // Capture starts before the key fetch and connect, so the first words are buffered and not
        // lost while the socket comes up.
        _audioEngine.Start();
        _state.IsRecording = true;
        _state.CurrentMode = mode;
        _state.CurrentTranscript = "";
        _state.PartialTranscript = "";
        _state.RecordingDuration = TimeSpan.Zero;
        _state.AudioLevel = 0;
        _recordingStartTime = DateTime.UtcNow;
        _polishBuffer = "";

        // Timer
        _timerTask = Task.Run(async () =>
        {
            while (!_cts.IsCancellationRequested)
            {
                // The level and duration refresh every 50 ms. Cancelling the token ends the loop
                // via the exception from Task.Delay.
                await Task.Delay(50, _cts.Token).ConfigureAwait(false);
                _state.AudioLevel = _audioEngine.AudioLevel;
                if (_recordingStartTime.HasValue)
                    _state.RecordingDuration = DateTime.UtcNow - _recordingStartTime.Value;
            }
        }, _cts.Token);

        // Use pre-warmed key if available, otherwise fetch now
        string apiKey;
        try
        {
            if (_preheatTask != null)
            {
                // Cleared before awaiting, so a faulted preheat fails this start only and the next
                // start fetches a fresh key.
                var preheat = _preheatTask;
                _preheatTask = null;
                apiKey = await preheat;
            }
            else
            {
                string uid = _state.UserId ?? "anonymous";
                UserPlan plan = _state.UserPlan;
                apiKey = await SessionEndpoint.GetKeyAsync(uid, plan, mode);
            }
        }
        catch
        {
            // Key fetch failed — stop recording
            _state.IsRecording = false;
            // Undoes the capture and the timer started above before rethrowing, so the caller sees
            // the key-fetch exception.
            _audioEngine.Stop();
            _cts.Cancel();
            throw;
        }

        // WebSocket connect + authenticate
        var results = _webSocket.Connect(apiKey, Language.SystemLanguageHints, null);
        // Buffered audio must not be flushed or streamed until the socket reports ready. A failed
        // connection undoes the start as a failed key fetch does.
        try { await _webSocket.WaitUntilReady(); }
        catch { _state.IsRecording = false; _audioEngine.Stop(); _cts.Cancel(); throw; }

        // Flush buffered audio from mic capture that happened while connecting
        _audioEngine.FlushBuffer();

        // Audio streaming → WebSocket
        _audioStreamTask = Task.Run(async () =>
        {
            if (_audioEngine.Stream == null) return;
            await foreach (var chunk in _audioEngine.Stream.ReadAllAsync(_cts.Token))
                _webSocket.SendAudio(chunk);
        }, _cts.Token);

        // Process transcription results
        // Polish: accumulate + background polish pipeline (inserted on stop)
        // Polish+: accumulate (rewrite happens on stop)
        // Direct: insert in real-time via TextInserter
        // Translate: accumulate (translation happens on stop)
        bool isPolish = mode == TranscriptionMode.Polish && !_state.IsPolishPlus;
        // Polish+ and Translate insert nothing while recording; all text is handled once in
        // StopAsync.
        bool isAccumulateOnly = (mode == TranscriptionMode.Polish && _state.IsPolishPlus)
                             || mode == TranscriptionMode.Translate;

        _transcriptionTask = Task.Run(async () =>
        {
            string accumulated = "";
            // Ends when StopAsync cancels _cts, after the socket has finalized, so late finals
            // still land in accumulated.
            await foreach (var result in results.ReadAllAsync(_cts.Token))
            {
                switch (result)
                {
                    case TranscriptionResult.Partial p:
                        _state.PartialTranscript = p.Text;
                        _state.AudioLevel = _audioEngine.AudioLevel;
                        break;

                    case TranscriptionResult.Final f:
                        accumulated += f.Text;
                        _state.CurrentTranscript = accumulated;
                        _state.PartialTranscript = "";

                        if (isPolish)
                        {
                            // Polish: buffer and polish in background
                            _polishBuffer += f.Text;
                            // Runs on the transcription task's thread, while StopAsync also calls
                            // it after awaiting this task, so the two never overlap.
                            TryFlushPolishBuffer(false);
                        }
                        else if (!isAccumulateOnly)
                        {
                            // Direct: insert in real-time
                            TextInserter.Shared.Queue(f.Text);
                        }
                        // isAccumulateOnly: hold everything for end-of-session processing
                        break;
                }
            }
        }, _cts.Token);
    }

    // --- Background polish pipeline ---

    private static readonly char[] SentenceEnders = ['.', '。', '？', '?', '！', '!', '；', ';', '\n'];

    /// <summary>
    /// Each flush starts its polish call immediately and enqueues the task in arrival order.
    /// StopAsync joins the results in that same order, so the polished segments keep the spoken
    /// sequence.
    /// </summary>
    private void TryFlushPolishBuffer(bool flush)
    {
        if (string.IsNullOrEmpty(_polishBuffer)) return;

        bool hasSentenceEnd = _polishBuffer.IndexOfAny(SentenceEnders) >= 0;
        bool exceedsThreshold = _polishBuffer.Length >= PolishFlushCharThreshold;

        if (flush || hasSentenceEnd || exceedsThreshold)
        {
            string textToPolish = _polishBuffer;
            _polishBuffer = "";

            string userId = _state.UserId ?? "anonymous";
            bool isPlus = _state.IsPolishPlus;
            var task = Task.Run(async () =>
            {
                try
                {
                    if (isPlus)
                        return await PolishPlusEndpoint.PolishAsync(textToPolish, userId);
                    else
                        return await PolishEndpoint.PolishAsync(textToPolish, userId);
                }
                catch
                {
                    // Per-segment fallback: a failed polish call yields that segment's raw text,
                    // so one failure does not drop words.
                    return textToPolish; // fallback: return raw text
                }
            });

            _polishTasks.Enqueue(task);
        }
    }

    public async Task StopAsync()
    {
        if (!_state.IsRecording) return;

        // Play stop sound immediately
        if (_state.SoundEnabled)
            PrivaDorSoundPlayer.Shared.PlayStop();

        // Mode and duration are read before the state is reset at the end, because the usage
        // report and quota update need them.
        var mode = _state.CurrentMode; // capture before clearing
        var duration = _state.RecordingDuration;

        _state.IsPolishing = true;
        _audioEngine.Stop();
        // Gives the mic pipeline time to push its last chunks to the socket before finalize is
        // sent.
        await Task.Delay(200); // Grace period for remaining audio

        // Send finalize and wait briefly for the server's final tokens.
        await _webSocket.FinalizeAndWaitAsync();

        // Cancelling only after finalize lets the server's final tokens reach the transcription
        // loop first.
        _cts?.Cancel();
        _webSocket.Disconnect();

        // Cancellation surfaces here as an exception and is ignored; afterwards CurrentTranscript
        // holds every final.
        try { if (_transcriptionTask != null) await _transcriptionTask; } catch { }

        string transcript = _state.CurrentTranscript;

        // Direct mode: final flush of queued text
        if (mode == TranscriptionMode.Direct)
            TextInserter.Shared.FlushNow();

        // Translate mode: send full transcript to translate endpoint, then insert
        if (mode == TranscriptionMode.Translate && !string.IsNullOrEmpty(transcript))
        {
            try
            {
                string translateUid = _state.UserId ?? "anonymous";
                string targetLang = _state.TranslateTargetLanguage ?? "English";
                string translated = await TranslateEndpoint.TranslateAsync(transcript, targetLang, translateUid);
                TextInserter.Shared.Queue(translated);
                TextInserter.Shared.FlushNow();
                _state.CurrentTranscript = translated;
            }
            catch
            {
                // Translate fail → fall back to raw transcript
                TextInserter.Shared.Queue(transcript);
                TextInserter.Shared.FlushNow();
            }
        }

        // Polish mode: flush remaining buffer and wait for all polish tasks
        if (mode == TranscriptionMode.Polish && !_state.IsPolishPlus && !string.IsNullOrEmpty(transcript))
        {
            // Forces out any text under 10 characters that had no sentence end.
            TryFlushPolishBuffer(true); // flush any leftover

            var polishedParts = new List<string>();
            while (_polishTasks.TryDequeue(out var task))
            {
                try { polishedParts.Add(await task); }
                catch { /* skip failed segments */ }
            }

            // The count is zero only when no polish task was queued, because every queued task
            // falls back to raw text instead of failing.
            if (polishedParts.Count > 0)
            {
                string polishedText = string.Join("", polishedParts);
                TextInserter.Shared.Queue(polishedText);
                TextInserter.Shared.FlushNow();
                _state.CurrentTranscript = polishedText;
            }
            else
            {
                // All polish failed → fall back to raw transcript
                TextInserter.Shared.Queue(transcript);
                TextInserter.Shared.FlushNow();
            }
        }

        // Polish+ mode: single polish-plus call on full transcript → insert
        if (mode == TranscriptionMode.Polish && _state.IsPolishPlus && !string.IsNullOrEmpty(transcript))
        {
            try
            {
                string polishPlusUid = _state.UserId ?? "anonymous";
                string polished = await PolishPlusEndpoint.PolishAsync(transcript, polishPlusUid);
                TextInserter.Shared.Queue(polished);
                TextInserter.Shared.FlushNow();
                _state.CurrentTranscript = polished;
            }
            catch
            {
                // Polish+ fail → fall back to raw transcript
                TextInserter.Shared.Queue(transcript);
                TextInserter.Shared.FlushNow();
            }
        }

        _state.IsPolishing = false;

        // Report usage (fire and forget)
        if (_state.UserId != null && duration.TotalSeconds > 0)
        {
            _ = Task.Run(async () =>
            {
                try { await UsageEndpoint.ReportAsync(_state.UserId, duration.TotalSeconds, mode); }
                catch { }
            });

            // Update local quota counters immediately (optimistic update)
            if (_state.UserQuota != null)
            {
                // Rounded up to whole seconds, so 3.2 s counts as 4 s. This matches the server
                // report only if the server rounds the same way.
                double seconds = Math.Ceiling(duration.TotalSeconds);
                switch (mode)
                {
                    case TranscriptionMode.Direct:
                        _state.UserQuota.ModeSeconds.Direct += seconds;
                        break;
                    case TranscriptionMode.Translate:
                        _state.UserQuota.ModeSeconds.Translate += seconds;
                        break;
                    case TranscriptionMode.Polish:
                        _state.UserQuota.ModeSeconds.Polish += seconds;
                        break;
                }
                _state.UserQuota.TotalSeconds += seconds;
                _state.UserQuota.MonthlySeconds += seconds;
            }
        }

        // IsRecording is cleared last, so a new StartAsync cannot begin while insertion or
        // polishing is still in progress.
        _state.IsRecording = false;
        _state.RecordingDuration = TimeSpan.Zero;
        _state.AudioLevel = 0;
        _state.PartialTranscript = "";
        _recordingStartTime = null;
    }
}
