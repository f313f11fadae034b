using System.Text.Json.Serialization;

namespace PrivaDor.Models;

public class SonioxConfig
{
    /// <summary>
    /// The `translation` object is optional — it is included only when
    /// a translate-target is set.
    /// </summary>
    [JsonPropertyName("translation")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SonioxTranslation? Translation { get; set; }

    /// <summary>
    /// Tells the Soniox server to annotate each token with a speaker label. Only set when
    /// diarization is enabled; otherwise omitted.
    /// </summary>
    [JsonPropertyName("enable_speaker_diarization")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? EnableSpeakerDiarization { get; set; }

    /// <summary>
    /// Build a streaming-session config in a single construction path.
    ///
    /// With a translate-target the endpoint delay is 2_000ms, otherwise 5_000ms.
    /// Translation and speaker diarization are only included when requested.
    /// </summary>
    public static SonioxConfig Make(
        string apiKey,
        string[] languageHints,
        string? translateTarget = null,
        bool enableDiarization = false)
    {
        // A shorter endpoint delay with translation makes segments close sooner, e.g. 2000 ms
        // instead of the 5000 ms default.
        var maxEndpointDelayMs = translateTarget is not null ? 2000 : 5000;
        return new SonioxConfig
        {
            ApiKey = apiKey,
            LanguageHints = languageHints,
            MaxEndpointDelayMs = maxEndpointDelayMs,
            Translation = translateTarget is null
                ? null
                : new SonioxTranslation
                {
                    Type = "one_way",
                    TargetLanguage = translateTarget
                },
            EnableSpeakerDiarization = enableDiarization ? true : null
        };
    }

    [JsonPropertyName("api_key")]
    public string ApiKey { get; set; } = "";

    /// <summary>
    /// Defaults must match the captured audio: 16 kHz, mono, signed 16-bit little-endian PCM.
    /// </summary>
    [JsonPropertyName("model")]
    public string Model { get; set; } = "stt-rt-v4";

    [JsonPropertyName("audio_format")]
    public string AudioFormat { get; set; } = "pcm_s16le";

    [JsonPropertyName("sample_rate")]
    public int SampleRate { get; set; } = 16000;

    [JsonPropertyName("num_channels")]
    public int NumChannels { get; set; } = 1;

    [JsonPropertyName("language_hints")]
    public string[] LanguageHints { get; set; } = [];

    [JsonPropertyName("enable_language_identification")]
    public bool EnableLanguageIdentification { get; set; } = true;

    [JsonPropertyName("enable_endpoint_detection")]
    public bool EnableEndpointDetection { get; set; } = true;

    /// <summary>
    /// Overwritten by Make; this default only applies to configs built directly.
    /// </summary>
    [JsonPropertyName("max_endpoint_delay_ms")]
    public int MaxEndpointDelayMs { get; set; } = 5000;
}

public class SonioxTranslation
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "one_way";

    [JsonPropertyName("target_language")]
    public string TargetLanguage { get; set; } = "";
}

public class SonioxResponse
{
    [JsonPropertyName("tokens")]
    public SonioxToken[] Tokens { get; set; } = [];

    /// <summary>
    /// Server-reported processed-audio timeline (ms).
    /// </summary>
    [JsonPropertyName("final_audio_proc_ms")]
    public int? FinalAudioProcMs { get; set; }

    [JsonPropertyName("total_audio_proc_ms")]
    public int? TotalAudioProcMs { get; set; }
}

public class SonioxToken
{
    [JsonPropertyName("text")]
    public string Text { get; set; } = "";

    [JsonPropertyName("is_final")]
    public bool IsFinal { get; set; }

    /// <summary>
    /// Timing fields are nullable since not every token carries them.
    /// </summary>
    [JsonPropertyName("start_ms")]
    public int? StartMs { get; set; }

    [JsonPropertyName("end_ms")]
    public int? EndMs { get; set; }

    [JsonPropertyName("confidence")]
    public double? Confidence { get; set; }

    /// <summary>
    /// Populated by Soniox's automatic language identification — ISO-639-1
    /// code, e.g. "en".
    /// </summary>
    [JsonPropertyName("language")]
    public string? Language { get; set; }

    /// <summary>
    /// Marks a token as part of a translation response rather than the transcript.
    /// </summary>
    [JsonPropertyName("translation_status")]
    public string? TranslationStatus { get; set; }

    /// <summary>
    /// Populated when speaker diarization is enabled on the session. Opaque label
    /// supplied by the Soniox server.
    /// </summary>
    [JsonPropertyName("speaker")]
    public string? Speaker { get; set; }
}

/// <summary>
/// One caption line in a meeting, updated in place until IsFinal is set.
/// </summary>
public class MeetingSubtitle
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Speaker identity from Soniox diarization, or empty when the segment
    /// is not attributed to a single voice.
    /// </summary>
    public string? Speaker { get; set; } = "";

    public string OriginalText { get; set; } = "";
    /// <summary>
    /// Null until a translation arrives or when none was requested.
    /// </summary>
    public string? TranslatedText { get; set; }
    /// <summary>
    /// Local time, not UTC, so stored values shift if the machine's time zone changes.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public bool IsFinal { get; set; }
}
