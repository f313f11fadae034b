namespace PrivaDor.Core;

/// <summary>
/// Real-time noise cancellation and audio conditioning pipeline.
/// Operates on mono float32 PCM at 16 kHz.
///
/// Pipeline order:
///   1. High-Pass Filter (20 Hz) — removes DC offset and sub-sonic rumble
///   2. Adaptive Gain Control   — normalizes to consistent speech level
///   3. Noise Gate              — attenuates silence/background noise
/// </summary>
public class DspProcessor
{
    // ── State for high-pass filter ──
    private float _hpfPrevInput;
    private float _hpfPrevOutput;
    /// <summary>
    /// First-order high-pass: y[n] = a * (y[n-1] + x[n] - x[n-1]); a constant input decays toward
    /// zero.
    /// </summary>
    private const float HpfAlpha = 0.97f;   // ~20 Hz cutoff at 16 kHz

    // ── State for adaptive gain control (AGC) ──
    private float _agcGain = 1.0f;
    private const float AgcTargetRms = 0.08f;  // target speech level
    private const float AgcMaxGain = 10.0f;
    private const float AgcMinGain = 1.0f;
    private const float AgcSmoothUp = 0.01f;   // slow rise
    private const float AgcSmoothDown = 0.05f;  // fast fall
    /// <summary>
    /// Blocks with RMS at or below this leave the gain unchanged, so silence does not push gain up
    /// toward the maximum.
    /// </summary>
    private const float AgcSilenceThreshold = 0.001f; // don't boost below this

    // ── State for noise gate ──
    private float _gateGain;
    private const float GateThreshold = 0.008f;  // RMS below this = silence
    private const float AttackSmooth = 0.8f;
    private const float ReleaseSmooth = 0.01f;

    /// <summary>
    /// Whether DSP processing is enabled. When false, Process() is a no-op.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Reset internal state. Call when starting a new recording session.
    /// </summary>
    public void Reset()
    {
        _hpfPrevInput = 0;
        _hpfPrevOutput = 0;
        _agcGain = 1.0f;
        // The gate starts closed and opens over the first loud block.
        _gateGain = 0f;
    }

    /// <summary>
    /// Process a buffer of mono float32 samples in-place.
    /// </summary>
    public void Process(float[] samples, int count)
    {
        // The filter state is not updated while disabled, so turning it on again carries over
        // state from the last processed block.
        if (!Enabled || count == 0) return;

        // ── Step 1: High-Pass Filter ──
        for (int i = 0; i < count; i++)
        {
            float x = samples[i];
            float y = HpfAlpha * (_hpfPrevOutput + x - _hpfPrevInput);
            _hpfPrevInput = x;
            _hpfPrevOutput = y;
            samples[i] = y;
        }

        // ── Step 2: Adaptive Gain Control ──
        float sumIn = 0;
        for (int i = 0; i < count; i++)
            sumIn += samples[i] * samples[i];
        // Max(1, count) guards the division, though a count of zero has already returned.
        float rmsIn = MathF.Sqrt(sumIn / Math.Max(1, count));

        if (rmsIn > AgcSilenceThreshold)
        {
            // Example: RMS 0.02 gives target 4.0; gain is kept within 1 to 10, so quiet input is
            // never cut, only boosted.
            float targetGain = Math.Clamp(AgcTargetRms / rmsIn, AgcMinGain, AgcMaxGain);
            // Rises slowly and falls quickly, so a loud burst lowers gain almost at once without
            // pumping up on short pauses.
            float smooth = targetGain > _agcGain ? AgcSmoothUp : AgcSmoothDown;
            _agcGain = _agcGain * (1 - smooth) + targetGain * smooth;
        }

        for (int i = 0; i < count; i++)
            samples[i] = Math.Clamp(samples[i] * _agcGain, -1f, 1f);

        // ── Step 3: Noise Gate ──
        float sumGate = 0;
        for (int i = 0; i < count; i++)
            sumGate += samples[i] * samples[i];
        // Measured after AGC, so the gate threshold applies to the gain-adjusted level.
        float rmsGate = MathF.Sqrt(sumGate / Math.Max(1, count));

        bool above = rmsGate > GateThreshold;
        float target = above ? 1f : 0f;
        float gateSmooth = above ? AttackSmooth : ReleaseSmooth;

        for (int i = 0; i < count; i++)
        {
            // Smoothed per sample: it opens fast (0.8 per sample) and closes slowly (0.01 per
            // sample), so word onsets are not clipped and tails fade out.
            _gateGain = _gateGain * (1 - gateSmooth) + target * gateSmooth;
            samples[i] *= _gateGain;
        }
    }
}
