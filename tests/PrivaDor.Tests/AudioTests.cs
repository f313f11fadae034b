/*
 * Builds sample buffers by hand and passes them through AudioEngine and DspProcessor. It checks
 * the conversion to float, the downmix and resampling to 16 kHz mono, the conversion back to
 * 16-bit integers, and DC removal that runs only while the processor is enabled.
 */
using NAudio.Wave;
using PrivaDor.Core;

namespace PrivaDor.Tests;

/// <summary>The conversion both the mic and the system-sound capture send to the speech service.</summary>
public class AudioTests
{
    [Fact]
    public void StereoAt48kHzBecomesMono16kHzPcm()
    {
        // 48 frames of stereo 16-bit: left 0.5, right -0.25 → mono 0.125.
        var stereo = new byte[48 * 4];
        for (int i = 0; i < 48; i++)
        {
            // 16384 and -8192 are a half and a quarter of the 32768 full scale.
            BitConverter.TryWriteBytes(stereo.AsSpan(i * 4), (short)16384);
            BitConverter.TryWriteBytes(stereo.AsSpan(i * 4 + 2), (short)-8192);
        }
        var format = new WaveFormat(48000, 16, 2);

        var samples = AudioEngine.ConvertToFloat32(format, stereo, stereo.Length);
        var mono = AudioEngine.ResampleToMono16k(samples, format.SampleRate, format.Channels);

        // 48 frames at 48 kHz is 1 ms, and 1 ms at 16 kHz is 16 samples.
        Assert.Equal(16, mono.Length);
        Assert.All(mono, s => Assert.Equal(0.125f, s, 4));
        // Out-of-range floats clamp to the 16-bit limits. -2 gives 0x8000 (-32768) and 2 gives
        // 0x7FFF (32767), written low byte first.
        Assert.Equal([0x00, 0x80, 0xFF, 0x7F], AudioEngine.Float32ToInt16([-2f, 2f]));
    }

    [Fact]
    public void NoiseCancellationRemovesDcOffsetOnlyWhenEnabled()
    {
        var dsp = new DspProcessor { Enabled = false };
        // A constant 0.5 is pure DC offset. Process changes the array in place, which is why the
        // same array is checked afterwards.
        var samples = Enumerable.Repeat(0.5f, 1600).ToArray();
        dsp.Process(samples, samples.Length);
        Assert.All(samples, s => Assert.Equal(0.5f, s));

        dsp.Enabled = true;
        dsp.Process(samples, samples.Length);
        // Only the last sample has to be near zero once the processor is enabled.
        Assert.True(Math.Abs(samples[^1]) < 0.01f);
    }
}
