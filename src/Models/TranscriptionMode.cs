using PrivaDor.Utilities;

namespace PrivaDor;

public enum TranscriptionMode { Direct, Translate, Polish }

public static class TranscriptionModeExtensions
{
    /// <summary>The word the backend expects in the "mode" field.</summary>
    public static string RawValue(this TranscriptionMode mode) => mode switch
    {
        TranscriptionMode.Translate => "translate",
        TranscriptionMode.Polish => "polish",
        _ => "direct",
    };

    public static string Label(this TranscriptionMode mode) => I18n.T("mode." + mode.RawValue());

    public static string Description(this TranscriptionMode mode) => I18n.T("mode." + mode.RawValue() + ".desc");

    /// <summary>Cycles in the order the menu shows the cards: Polish, Direct, Translate.</summary>
    public static TranscriptionMode Next(this TranscriptionMode mode) => mode switch
    {
        TranscriptionMode.Polish => TranscriptionMode.Direct,
        TranscriptionMode.Direct => TranscriptionMode.Translate,
        _ => TranscriptionMode.Polish,
    };
}
