using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using PrivaDor.Models;
using PrivaDor.Utilities;

namespace PrivaDor.Network;

/// <summary>
/// One streaming session with the Soniox real-time speech service: the JSON config first, then
/// the audio as binary frames; every answer's tokens are handed on as results.
/// </summary>
public class SonioxWebSocket
{
    private const string DefaultUrl = "wss://stt-rt.soniox.com/transcribe-websocket";
    private static readonly byte[] FinalizeMessage = Encoding.UTF8.GetBytes("{\"type\":\"finalize\"}");
    private static readonly TimeSpan FinalizeTimeout = TimeSpan.FromSeconds(3);

    private Channel<TranscriptionResult>? _results;
    // Audio and control messages in the order given. One sender drains it, since a WebSocket takes
    // one send at a time, and nothing is sent before the config, so early audio waits here.
    private Channel<(byte[] Data, WebSocketMessageType Type)>? _outgoing;
    private TaskCompletionSource _ready = Completed();
    private TaskCompletionSource _fin = Completed();
    private CancellationTokenSource? _cts;
    private Task? _run;

    /// <summary>
    /// Returns at once and connects in the background. The channel ends when the server closes,
    /// on Disconnect, or with the failure when the connection or the service fails.
    /// </summary>
    public ChannelReader<TranscriptionResult> Connect(string apiKey, string[] languageHints, string? translateTarget)
    {
        _results = Channel.CreateUnbounded<TranscriptionResult>();
        _outgoing = Channel.CreateUnbounded<(byte[], WebSocketMessageType)>();
        _ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _fin = Completed();
        _cts = new CancellationTokenSource();
        var config = JsonSerializer.SerializeToUtf8Bytes(SonioxConfig.Make(apiKey, languageHints, translateTarget));
        _run = RunAsync(config, _results.Writer, _outgoing, _ready, _cts.Token);
        return _results.Reader;
    }

    /// <summary>Completes once the config is sent; fails with the error when the connection fails first.</summary>
    public Task WaitUntilReady() => _ready.Task;

    public void SendAudio(byte[] chunk) => _outgoing?.Writer.TryWrite((chunk, WebSocketMessageType.Binary));

    /// <summary>
    /// Asks the server to finalize all audio so far and waits for its "&lt;fin&gt;" marker, so
    /// the last words arrive as finals before the caller stops reading.
    /// </summary>
    public async Task FinalizeAndWaitAsync()
    {
        if (_outgoing == null || _run == null || _run.IsCompleted) return;
        var fin = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _fin = fin;
        if (!_outgoing.Writer.TryWrite((FinalizeMessage, WebSocketMessageType.Text))) return;
        await Task.WhenAny(fin.Task, Task.Delay(FinalizeTimeout));
    }

    public void Disconnect()
    {
        // The sender ends the audio with an empty frame; the server then closes.
        _outgoing?.Writer.TryComplete();
        _results?.Writer.TryComplete();
        // A server that never closes is cut off.
        _cts?.CancelAfter(TimeSpan.FromSeconds(5));
    }

    private async Task RunAsync(byte[] config, ChannelWriter<TranscriptionResult> results,
        Channel<(byte[] Data, WebSocketMessageType Type)> outgoing, TaskCompletionSource ready, CancellationToken ct)
    {
        using var socket = new ClientWebSocket();
        try
        {
            await socket.ConnectAsync(new Uri(AppSettings.Get("sonioxUrl", DefaultUrl)!), ct);
            await socket.SendAsync(config, WebSocketMessageType.Text, true, ct);
            ready.TrySetResult();
            _ = SendLoopAsync(socket, outgoing.Reader, ct);
            await ReceiveLoopAsync(socket, results, ct);
            results.TryComplete();
        }
        catch (Exception ex)
        {
            ready.TrySetException(ex);
            results.TryComplete(ex);
        }
        finally
        {
            // Audio sent after the end is dropped instead of piling up.
            outgoing.Writer.TryComplete();
            ready.TrySetResult();
            _fin.TrySetResult();
        }
    }

    private static async Task SendLoopAsync(ClientWebSocket socket, ChannelReader<(byte[] Data, WebSocketMessageType Type)> outgoing, CancellationToken ct)
    {
        try
        {
            await foreach (var (data, type) in outgoing.ReadAllAsync(ct))
            {
                if (socket.State != WebSocketState.Open) return;
                await socket.SendAsync(data, type, true, ct);
            }
            if (socket.State == WebSocketState.Open)
                await socket.SendAsync(Array.Empty<byte>(), WebSocketMessageType.Binary, true, ct);
        }
        catch { /* the receive loop reports how the connection ended */ }
    }

    private async Task ReceiveLoopAsync(ClientWebSocket socket, ChannelWriter<TranscriptionResult> results, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var received = await socket.ReceiveAsync(buffer, ct);
            if (received.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", ct);
                return;
            }
            message.Write(buffer, 0, received.Count);
            if (!received.EndOfMessage) continue;
            HandleAnswer(message.ToArray(), results);
            message.SetLength(0);
        }
    }

    private void HandleAnswer(byte[] json, ChannelWriter<TranscriptionResult> results)
    {
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.TryGetProperty("error_code", out var code))
        {
            var text = doc.RootElement.TryGetProperty("error_message", out var m) ? m.GetString() : "";
            throw new InvalidOperationException($"Speech service error {code}: {text}");
        }

        var answer = doc.RootElement.Deserialize<SonioxResponse>();
        var final = new StringBuilder();
        var partial = new StringBuilder();
        var fin = false;
        foreach (var token in answer?.Tokens ?? [])
        {
            // Translations are not transcript, and <fin>/<end> are markers, not text.
            if (token.TranslationStatus == "translation" || token.Text == "<end>") continue;
            if (token.Text == "<fin>") { fin = true; continue; }
            (token.IsFinal ? final : partial).Append(token.Text);
        }
        if (final.Length > 0) results.TryWrite(new TranscriptionResult.Final(final.ToString()));
        if (partial.Length > 0) results.TryWrite(new TranscriptionResult.Partial(partial.ToString()));
        // Only once the finals sent with it are in the channel, as the waiter disconnects next.
        if (fin) _fin.TrySetResult();
    }

    private static TaskCompletionSource Completed()
    {
        var done = new TaskCompletionSource();
        done.SetResult();
        return done;
    }
}
