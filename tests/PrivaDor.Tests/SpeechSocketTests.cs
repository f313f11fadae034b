/*
 * Runs SonioxWebSocket against the stub's speech endpoint in three cases. A key issued by
 * SessionEndpoint yields final text, a made-up key ends the result channel with nothing, and an
 * unreachable URL makes both WaitUntilReady and the channel fault instead of hanging. Test audio
 * is synthesized at run time through bash, espeak-ng and sox, so those tools must be installed.
 * The last test changes the process-wide sonioxUrl setting and restores it in finally, which the
 * other tests depend on.
 */
using System.Diagnostics;
using System.Threading.Channels;
using PrivaDor.Network;
using PrivaDor.Utilities;

namespace PrivaDor.Tests;

/// <summary>SonioxWebSocket against the speech stand-in, with a key from the backend stand-in.</summary>
public class SpeechSocketTests
{
    /// <summary>A spoken sentence as 16 kHz mono s16le, made with espeak-ng and sox.</summary>
    private static byte[] Speech(string sentence)
    {
        // A fresh GUID per call keeps tests running in parallel from sharing a file.
        var raw = Path.Combine(Path.GetTempPath(), $"privador-speech-{Guid.NewGuid():N}.raw");
        // The sentence and path go in as $1 and $2, with "_" filling $0, so the shell never parses
        // the sentence text.
        var start = new ProcessStartInfo("bash") { ArgumentList = { "-c",
            "espeak-ng --stdout \"$1\" | sox -t wav - -r 16000 -c 1 -b 16 -e signed-integer -t raw \"$2\"", "_", sentence, raw } };
        // The exit code is not checked, so only File.ReadAllBytes would notice a missing output
        // file.
        using (var process = Process.Start(start)!) process.WaitForExit();
        var pcm = File.ReadAllBytes(raw);
        File.Delete(raw);
        return pcm;
    }

    private static async Task<List<TranscriptionResult>> ReadAll(ChannelReader<TranscriptionResult> results)
    {
        var all = new List<TranscriptionResult>();
        try { await foreach (var r in results.ReadAllAsync()) all.Add(r); }
        catch (InvalidOperationException) { }   // the channel ended with the service's refusal
        return all;
    }

    [Fact]
    public async Task StreamedSpeechComesBackAsFinalText()
    {
        await TestSetup.Stub();
        var key = await SessionEndpoint.GetKeyAsync("user_speech", UserPlan.Free, TranscriptionMode.Direct);
        var socket = new SonioxWebSocket();
        var results = socket.Connect(key, ["en"], null);

        // Audio sent before the socket is ready is queued, as MeetingSession relies on.
        var pcm = Speech("Please open the window in the kitchen.");
        // 3200 bytes is 1600 two-byte samples, or 100 ms at 16 kHz; Math.Min trims the last chunk,
        // so 7000 bytes go out as 3200, 3200 and 600.
        for (int offset = 0; offset < pcm.Length; offset += 3200)
            socket.SendAudio(pcm[offset..Math.Min(offset + 3200, pcm.Length)]);
        await socket.WaitUntilReady();
        // Finalizing before Disconnect lets the queued audio be processed and its final results
        // arrive before the socket closes.
        await socket.FinalizeAndWaitAsync();
        socket.Disconnect();

        // Only Final results count; any other result kinds are dropped.
        var finals = (await ReadAll(results)).OfType<TranscriptionResult.Final>().ToList();
        Assert.NotEmpty(finals);
        Assert.Contains(finals, f => f.Text.Trim().Length > 0);
    }

    [Fact]
    public async Task AKeyTheBackendNeverIssuedEndsTheChannelWithNoResult()
    {
        await TestSetup.Stub();
        var socket = new SonioxWebSocket();
        var results = socket.Connect("not-a-key", ["en"], null);
        await socket.WaitUntilReady();
        socket.SendAudio(Speech("hello"));

        var read = ReadAll(results);
        // The 10-second delay bounds the wait; Assert.Same fails if the delay wins, so a hanging
        // channel fails the test.
        Assert.Same(read, await Task.WhenAny(read, Task.Delay(10_000)));
        Assert.Empty(await read);
    }

    [Fact]
    public async Task AFailedConnectionNeitherHangsNorLeavesTheChannelOpen()
    {
        await TestSetup.Stub();
        var socket = new SonioxWebSocket();
        // Nothing is expected to accept a connection on port 1 of loopback, so connecting fails.
        AppSettings.Set("sonioxUrl", "ws://127.0.0.1:1/transcribe-websocket");
        try
        {
            var results = socket.Connect("any", ["en"], null);
            var ready = socket.WaitUntilReady();
            Assert.Same(ready, await Task.WhenAny(ready, Task.Delay(10_000)));
            // A recording start waits on this, so the failure must surface there too.
            await Assert.ThrowsAnyAsync<Exception>(() => ready);
            // The channel is completed with an error too, so reading it throws rather than ending
            // quietly.
            await Assert.ThrowsAnyAsync<Exception>(async () => { await foreach (var _ in results.ReadAllAsync()) { } });
            // Finalizing after a failed connection must still complete without throwing.
            await socket.FinalizeAndWaitAsync();
        }
        finally
        {
            // This rebuilds the same URL TestSetup sets at start-up, with the scheme of apiBaseUrl
            // switched from http to ws.
            AppSettings.Set("sonioxUrl", AppSettings.Get("apiBaseUrl")!.Replace("http://", "ws://") + "/transcribe-websocket");
        }
    }
}
