using System.Runtime.InteropServices;
using System.Threading.Channels;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using PrivaDor.Utilities;

namespace PrivaDor.Core;

/// <summary>
/// Audio capture engine: mic via NAudio WasapiCapture.
/// Captures at device native format, downsamples to 16kHz mono linear PCM for Soniox.
/// </summary>
public class AudioEngine : IDisposable
{
    private WasapiCapture? _capture;
    private WaveFormat? _captureFormat;
    private bool _isRunning;
    private readonly DspProcessor _dsp = new();

    private Channel<byte[]>? _channel;
    public ChannelReader<byte[]>? Stream => _channel?.Reader;
    public float AudioLevel { get; private set; }

    /// <summary>
    /// Whether noise cancellation (HPF + AGC + gate) is applied to captured audio.
    /// </summary>
    public bool NoiseCancellationEnabled
    {
        get => _dsp.Enabled;
        set => _dsp.Enabled = value;
    }

    // ── Pre-buffer ──
    // Audio captured right after WASAPI starts is held in a small in-memory
    // buffer instead of going straight to the Soniox queue, and is flushed
    // once the caller explicitly confirms the mic is hot.
    private readonly object _bufferLock = new();
    private readonly List<byte[]> _audioBuffer = new();
    private bool _isBuffering = true;

    /// <summary>
    /// Start capturing audio. WasapiCapture uses the device's preferred format
    /// which we then downsample to 16kHz mono for Soniox.
    /// The mic is immediately put into "buffering" mode — incoming audio
    /// goes to an in-memory pre-buffer until FlushBuffer() is called.
    /// </summary>
    public void Start()
    {
        // Holds 50 chunks at most; when the sender falls behind, the oldest audio is dropped so
        // the newest speech always gets through and capture is never blocked.
        _channel = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(50)
        {
            FullMode = BoundedChannelFullMode.DropOldest
        });

        // Reset before capture starts so no frame from a previous session lands in the pre-buffer
        // or skips buffering.
        lock (_bufferLock)
        {
            _audioBuffer.Clear();
            _isBuffering = true;
        }

        // Reset the DSP filter state and noise floor estimate so a previous
        // session's AGC/gate doesn't bring over stale values.
        _dsp.Reset();

        using var enumerator = new MMDeviceEnumerator();
        var savedMic = PrivaDor.Utilities.AppSettings.Get("microphone", "");
        MMDevice? device = null;

        // An empty saved id means no choice was stored; the default communications capture device
        // is used instead.
        if (!string.IsNullOrEmpty(savedMic))
        {
            try { device = enumerator.GetDevice(savedMic); }
            catch { /* device unplugged, fall back below */ }
        }

        // Also reached when the saved device can no longer be opened.
        device ??= enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);

        _capture = new WasapiCapture(device);
        // The capture keeps the audio client it took from the device, not the device itself.
        device.Dispose();
        // The device's own format is read once here; OnDataAvailable converts from it on every
        // frame.
        _captureFormat = _capture.WaveFormat;
        _capture.DataAvailable += OnDataAvailable;
        _capture.RecordingStopped += (_, _) =>
        {
        };

        // Set before StartRecording so the first frames are not thrown away by the check in
        // OnDataAvailable.
        _isRunning = true;
        _capture.StartRecording();
    }

    /// <summary>
    /// Flush the pre-buffer and resume direct streaming. Call once the
    /// recording indicator is confirmed visible so the mic is guaranteed
    /// to be delivering real speech, not the initial silence period.
    /// </summary>
    public void FlushBuffer()
    {
        // Written under the lock, so a frame captured meanwhile waits and follows the older
        // buffered ones; the channel drops its oldest when full, so a write never blocks.
        lock (_bufferLock)
        {
            foreach (var chunk in _audioBuffer)
            {
                _channel?.Writer.TryWrite(chunk);
            }
            _audioBuffer.Clear();
            // Once cleared, later frames go straight to the channel; as this happens in the same
            // lock, no frame is lost or sent twice.
            _isBuffering = false;
        }
    }

    /// <summary>
    /// Stop capturing and clean up.
    /// </summary>
    public void Stop()
    {
        // Cleared first so frames still arriving during shutdown are dropped instead of reaching a
        // channel that is being completed.
        _isRunning = false;

        try { _capture?.StopRecording(); } catch { }
        _capture?.Dispose();
        _capture = null;

        // Completing the writer ends any ReadAllAsync loop on Stream once the chunks still queued
        // have been read.
        _channel?.Writer.TryComplete();
        _channel = null;

        AudioLevel = 0;
        _dsp.Reset();

        // Leave the pre-buffer in a reset state for the next Start().
        lock (_bufferLock)
        {
            _audioBuffer.Clear();
            _isBuffering = true;
        }
    }

    /// <summary>
    /// Called by NAudio's capture thread whenever a new frame arrives.
    /// Downsamples to 16kHz mono Int16 PCM and either writes directly to the
    /// Soniox queue or, while the mic is still spooling up, holds it in a
    /// pre-buffer until FlushBuffer() is called.
    /// </summary>
    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        // Rejects frames that come after Stop or before a format is known, and empty frames.
        if (!_isRunning || _captureFormat == null || e.BytesRecorded == 0) return;

        var samples = ConvertToFloat32(_captureFormat, e.Buffer, e.BytesRecorded);
        // Empty when the capture encoding is neither IEEE float nor 16- or 32-bit PCM; such frames
        // are dropped.
        if (samples.Length == 0) return;

        // Measured before resampling and DSP, so the level shows raw mic input whether or not
        // noise cancellation is on.
        UpdateAudioLevel(samples);

        var resampled = ResampleToMono16k(samples, _captureFormat.SampleRate, _captureFormat.Channels);
        if (resampled.Length == 0) return;

        // Run noise cancellation (HPF + AGC + silence gate) before converting
        // to Int16. If disabled, Process() is a no-op.
        _dsp.Process(resampled, resampled.Length);

        var pcm = Float32ToInt16(resampled);

        // The buffering check and the add share one lock with FlushBuffer, so a frame cannot be
        // added after the flush has taken its snapshot.
        lock (_bufferLock)
        {
            if (_isBuffering)
            {
                _audioBuffer.Add(pcm);
                return;
            }
        }

        _channel?.Writer.TryWrite(pcm);
    }
    
    // --- Conversion helpers ---

    internal static float[] ConvertToFloat32(WaveFormat format, byte[] buffer, int bytesRecorded)
    {
        if (format.Encoding == WaveFormatEncoding.IeeeFloat)
        {
            // Each IEEE float sample takes 4 bytes; BlockCopy copies the bytes unchanged into the
            // float array.
            int sampleCount = bytesRecorded / 4;
            var floats = new float[sampleCount];
            Buffer.BlockCopy(buffer, 0, floats, 0, bytesRecorded);
            return floats;
        }

        if (format.Encoding == WaveFormatEncoding.Pcm && format.BitsPerSample == 16)
        {
            int sampleCount = bytesRecorded / 2;
            var floats = new float[sampleCount];
            for (int i = 0; i < sampleCount; i++)
            {
                short sample = BitConverter.ToInt16(buffer, i * 2);
                // Scales so -32768 maps to -1.0 and 32767 to just under 1.0.
                floats[i] = sample / 32768f;
            }
            return floats;
        }

        if (format.Encoding == WaveFormatEncoding.Pcm && format.BitsPerSample == 32)
        {
            int sampleCount = bytesRecorded / 4;
            var floats = new float[sampleCount];
            for (int i = 0; i < sampleCount; i++)
            {
                int sample = BitConverter.ToInt32(buffer, i * 4);
                // 2^31 divisor; maps the full Int32 range onto [-1, 1).
                floats[i] = sample / 2147483648f;
            }
            return floats;
        }

        return [];
    }

    /// <summary>
    /// Channels are interleaved in input; any trailing partial frame is dropped by integer
    /// division.
    /// </summary>
    internal static float[] ResampleToMono16k(float[] input, int sourceSampleRate, int sourceChannels)
    {
        // First convert multi-channel to mono by averaging
        int monoCount = input.Length / sourceChannels;
        var mono = new float[monoCount];
        for (int i = 0; i < monoCount; i++)
        {
            float sum = 0;
            for (int ch = 0; ch < sourceChannels; ch++)
                sum += input[i * sourceChannels + ch];
            mono[i] = sum / sourceChannels;
        }

        // Already at 16 kHz: only the channel mix is needed.
        if (sourceSampleRate == 16000) return mono;

        // Linear interpolation downsampling
        double ratio = 16000.0 / sourceSampleRate;
        // Example: 480 mono samples at 48 kHz times 1/3 gives 160 output samples.
        int outputCount = (int)(monoCount * ratio);
        var result = new float[outputCount];

        for (int i = 0; i < outputCount; i++)
        {
            // Output sample i sits at source position i * sourceRate / 16000, e.g. 3.0 for i = 1
            // at 48 kHz.
            double srcIdx = i / ratio;
            int idx0 = (int)srcIdx;
            float frac = (float)(srcIdx - idx0);

            // At the last source sample there is no next sample to blend with, so that sample is
            // used as is.
            if (idx0 + 1 < monoCount)
                result[i] = mono[idx0] * (1 - frac) + mono[idx0 + 1] * frac;
            else if (idx0 < monoCount)
                result[i] = mono[idx0];
        }

        return result;
    }

    public static byte[] Float32ToInt16(float[] samples)
    {
        var bytes = new byte[samples.Length * 2];
        for (int i = 0; i < samples.Length; i++)
        {
            float clamped = Math.Clamp(samples[i], -1f, 1f);
            // Different scale for each sign so -1.0 becomes -32768 and 1.0 becomes 32767, with no
            // overflow on either side.
            short val = (short)(clamped < 0 ? clamped * 32768 : clamped * 32767);
            BitConverter.TryWriteBytes(bytes.AsSpan(i * 2), val);
        }
        return bytes;
    }

    private void UpdateAudioLevel(float[] samples)
    {
        float sum = 0;
        // Only the first 500 samples are used, to keep the level meter cheap on every frame.
        int count = Math.Min(samples.Length, 500);
        for (int i = 0; i < count; i++)
            sum += samples[i] * samples[i];
        float rms = MathF.Sqrt(sum / count);
        // Multiplied by 5 so normal speech moves the meter; e.g. RMS 0.1 reads 0.5 and anything at
        // 0.2 or above reads full scale.
        AudioLevel = Math.Min(1f, rms * 5f);
    }

    public void Dispose() => Stop();

}
