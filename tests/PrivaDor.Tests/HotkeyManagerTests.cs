/*
 * Feeds HotkeyManager virtual-key presses and releases and records its callbacks in the order they
 * fire. The tests cover hold to record, tap to cycle the mode, cancelling by another key, keys of
 * another preset, and ResetState.
 */
using PrivaDor.Hotkey;

namespace PrivaDor.Tests;

public class HotkeyManagerTests
{
    /// <summary>
    /// These are Windows virtual-key codes. The combination under test is left Ctrl followed by
    /// backtick.
    /// </summary>
    private const int LeftCtrl = 0xA2, Backtick = 0xC0, LeftWin = 0x5B, KeyA = 0x41;

    /// <summary>
    /// xUnit creates a new class instance for each test, so every test starts with a fresh manager
    /// and an empty event list.
    /// </summary>
    private readonly HotkeyManager _hotkey = new();
    private readonly List<string> _events = new();

    public HotkeyManagerTests()
    {
        _hotkey.OnPreheat = () => Raise("preheat");
        _hotkey.OnRecordStart = () => Raise("start");
        _hotkey.OnRecordStop = () => Raise("stop");
        _hotkey.OnCycleMode = () => Raise("cycle");
    }

    /// <summary>
    /// The lock is needed because the hold threshold is timed, and its callbacks can arrive on
    /// another thread.
    /// </summary>
    private void Raise(string name) { lock (_events) _events.Add(name); }

    private string[] Events() { lock (_events) return _events.ToArray(); }

    /// <summary>Waits past the hold threshold.</summary>
    private static void Hold() => Thread.Sleep(600);

    /// <summary>Holds until recording has started (the threshold timer may run late on a busy machine).</summary>
    private void HoldUntilRecording() => Assert.True(SpinWait.SpinUntil(() => Events().Contains("start"), 5000));

    [Fact]
    public void HoldingTheHotkeyRecordsAndReleaseStops()
    {
        _hotkey.HandleKey(LeftCtrl, true);
        Assert.True(_hotkey.HandleKey(Backtick, true));   // swallowed, so ` isn't typed
        HoldUntilRecording();
        _hotkey.HandleKey(Backtick, false);
        _hotkey.HandleKey(LeftCtrl, false);

        // Preheat fires as soon as the combination is pressed, before the hold threshold is
        // reached.
        Assert.Equal(["preheat", "start", "stop"], Events());
    }

    [Fact]
    public void TapCyclesTheMode()
    {
        _hotkey.HandleKey(LeftCtrl, true);
        _hotkey.HandleKey(Backtick, true);
        _hotkey.HandleKey(Backtick, false);
        Hold();

        // A release before the threshold gives cycle. Hold then waits past the threshold to show
        // that no start follows.
        Assert.Equal(["preheat", "cycle"], Events());
    }

    [Fact]
    public void AnotherKeyCancelsTheCombination()
    {
        _hotkey.HandleKey(LeftCtrl, true);
        _hotkey.HandleKey(Backtick, true);
        // The extra key is not swallowed and cancels the combination. No start follows the hold,
        // and no stop follows the release.
        Assert.False(_hotkey.HandleKey(KeyA, true));
        Hold();
        _hotkey.HandleKey(Backtick, false);

        Assert.Equal(["preheat"], Events());
    }

    [Fact]
    public void TheOtherPresetsKeysDoNothing()
    {
        // Win plus Ctrl raises nothing, not even preheat.
        _hotkey.HandleKey(LeftWin, true);
        _hotkey.HandleKey(LeftCtrl, true);
        Hold();
        _hotkey.HandleKey(LeftCtrl, false);
        _hotkey.HandleKey(LeftWin, false);

        Assert.Empty(Events());
    }

    [Fact]
    public void AfterResetStateAReleaseRaisesNothing()
    {
        _hotkey.HandleKey(LeftCtrl, true);
        _hotkey.HandleKey(Backtick, true);
        HoldUntilRecording();
        _hotkey.ResetState();
        // ResetState drops the recording state, so this release raises no stop.
        _hotkey.HandleKey(Backtick, false);

        Assert.Equal(["preheat", "start"], Events());
    }
}
