namespace PrivaDor.Network;

/// <summary>What the speech socket hands on: words still being recognised, or settled text.</summary>
public abstract record TranscriptionResult
{
    public sealed record Partial(string Text) : TranscriptionResult;
    public sealed record Final(string Text) : TranscriptionResult;
}
