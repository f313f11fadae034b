using System.Threading.Channels;
using NAudio.Wave;

namespace PrivaDor.Core;

/// <summary>
/// Captures what the default playback device plays (the other side of a meeting) and hands it on
/// as 16 kHz mono 16-bit PCM, as AudioEngine does for the mic.
/// </summary>
public class SystemAudioCapture
{
    private WasapiLoopbackCapture? _capture;
    private Channel<byte[]>? _channel;

    public ChannelReader<byte[]>? AudioStream => _channel?.Reader;

    public void Start()
    {
        // Bounded and dropping the oldest, like AudioEngine's, so a slow sender never blocks capture.
        var channel = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(50)
        {
            FullMode = BoundedChannelFullMode.DropOldest
        });
        _channel = channel;

        _capture = new WasapiLoopbackCapture();
        var format = _capture.WaveFormat;
        _capture.DataAvailable += (_, e) =>
        {
            if (e.BytesRecorded == 0) return;
            var samples = AudioEngine.ConvertToFloat32(format, e.Buffer, e.BytesRecorded);
            if (samples.Length == 0) return;
            var resampled = AudioEngine.ResampleToMono16k(samples, format.SampleRate, format.Channels);
            if (resampled.Length == 0) return;
            channel.Writer.TryWrite(AudioEngine.Float32ToInt16(resampled));
        };
        _capture.StartRecording();
    }

    public void Stop()
    {
        try { _capture?.StopRecording(); } catch { }
        _capture?.Dispose();
        _capture = null;
        _channel?.Writer.TryComplete();
        _channel = null;
    }
}
