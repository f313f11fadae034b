using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace PrivaDor.Stubs;

/// <summary>
/// Stand-in for the Soniox real-time speech service at /transcribe-websocket: it takes the config
/// and 16 kHz mono s16le audio, cuts the audio into segments at silence, at a finalize and at the
/// end of audio, and hands each segment to Debian's pocketsphinx for the words.
/// </summary>
public static class SpeechStandIn
{
    public static async Task HandleAsync(HttpContext http)
    {
        if (!http.WebSockets.IsWebSocketRequest)
        {
            http.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        var state = http.RequestServices.GetRequiredService<StubState>();
        using var socket = await http.WebSockets.AcceptWebSocketAsync();
        var session = new Session(socket);
        try
        {
            var (_, config) = await session.ReceiveAsync();
            using var doc = JsonDocument.Parse(config);
            // Only api_key is read from the config. The audio is always taken as 16 kHz mono
            // s16le, whereas Soniox follows the audio format the config names.
            var key = doc.RootElement.TryGetProperty("api_key", out var k) ? k.GetString() : null;
            if (key == null || !state.IsValidSpeechKey(key))
            {
                await session.SendAsync(new { error_code = 401, error_message = "Invalid API key." });
                await socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "invalid key", CancellationToken.None);
                return;
            }
            await session.RunAsync();
        }
        catch (WebSocketException) { /* the client went away */ }
    }

    private enum WorkKind { Partial, Final, Fin, Finished }

    private record Work(WorkKind Kind, byte[]? Pcm = null, CancellationToken Cancel = default);

    private class Session(WebSocket socket)
    {
        private const int FrameBytes = 16000 / 50 * 2;   // 20 ms of 16 kHz s16le mono
        private const double SpeechRms = 500;            // a louder frame is speech
        private const int SilenceCutFrames = 25;         // 500 ms of silence after speech ends a segment
        private const int PreRollFrames = 15;            // kept before speech, so its onset isn't cut
        private const int PartialEveryFrames = 75;       // recognise the segment in progress every 1.5 s

        private readonly Channel<Work> _work = Channel.CreateUnbounded<Work>();
        private readonly List<byte[]> _frames = new();
        private byte[] _carry = [];
        private bool _hasSpeech;
        private int _silentFrames;
        private int _framesSincePartial;
        private volatile bool _partialPending;
        private CancellationTokenSource _partialCancel = new();
        private bool _wordsSent;

        public async Task RunAsync()
        {
            var worker = WorkAsync();
            try
            {
                while (true)
                {
                    var (type, data) = await ReceiveAsync();
                    if (type == WebSocketMessageType.Close) break;
                    if (type == WebSocketMessageType.Text)
                    {
                        if (Encoding.UTF8.GetString(data).Contains("\"finalize\""))
                        {
                            CutSegment();
                            _work.Writer.TryWrite(new Work(WorkKind.Fin));
                        }
                        continue;
                    }
                    if (data.Length == 0)
                    {
                        // An empty frame ends the audio.
                        CutSegment();
                        _work.Writer.TryWrite(new Work(WorkKind.Finished));
                        break;
                    }
                    AddAudio(data);
                }
            }
            finally
            {
                _work.Writer.TryComplete();
                await worker;
            }
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }

        // ── Segmenting by energy ──

        private void AddAudio(byte[] data)
        {
            var bytes = _carry.Length == 0 ? data : [.. _carry, .. data];
            int offset = 0;
            for (; offset + FrameBytes <= bytes.Length; offset += FrameBytes)
                AddFrame(bytes[offset..(offset + FrameBytes)]);
            _carry = bytes[offset..];
        }

        private void AddFrame(byte[] frame)
        {
            _frames.Add(frame);
            if (Rms(frame) > SpeechRms)
            {
                _hasSpeech = true;
                _silentFrames = 0;
            }
            else if (!_hasSpeech)
            {
                if (_frames.Count > PreRollFrames) _frames.RemoveAt(0);
                return;
            }
            else if (++_silentFrames >= SilenceCutFrames)
            {
                CutSegment();
                return;
            }

            if (++_framesSincePartial >= PartialEveryFrames && !_partialPending)
            {
                _framesSincePartial = 0;
                _partialPending = true;
                _work.Writer.TryWrite(new Work(WorkKind.Partial, Concat(), _partialCancel.Token));
            }
        }

        private void CutSegment()
        {
            if (_hasSpeech)
            {
                // The final replaces whatever partial is still being worked out for this segment.
                _partialCancel.Cancel();
                _partialCancel = new CancellationTokenSource();
                _work.Writer.TryWrite(new Work(WorkKind.Final, Concat()));
            }
            _frames.Clear();
            _hasSpeech = false;
            _silentFrames = 0;
            _framesSincePartial = 0;
        }

        private byte[] Concat() => _frames.SelectMany(f => f).ToArray();

        private static double Rms(byte[] frame)
        {
            double sum = 0;
            for (int i = 0; i < frame.Length; i += 2)
            {
                double sample = BinaryPrimitives.ReadInt16LittleEndian(frame.AsSpan(i));
                sum += sample * sample;
            }
            return Math.Sqrt(sum / (frame.Length / 2));
        }

        // ── Recognition and answers, in the order the audio came ──

        private async Task WorkAsync()
        {
            await foreach (var work in _work.Reader.ReadAllAsync())
            {
                switch (work.Kind)
                {
                    case WorkKind.Partial:
                        try { await SendWordsAsync(await RecognizeAsync(work.Pcm!, work.Cancel), false); }
                        catch (OperationCanceledException) { }
                        finally { _partialPending = false; }
                        break;
                    case WorkKind.Final:
                        await SendWordsAsync(await RecognizeAsync(work.Pcm!, CancellationToken.None), true);
                        break;
                    case WorkKind.Fin:
                        await SendAsync(new { tokens = new[] { new { text = "<fin>", is_final = true } } });
                        break;
                    case WorkKind.Finished:
                        await SendAsync(new { tokens = Array.Empty<object>(), finished = true });
                        break;
                }
            }
        }

        private async Task SendWordsAsync(string[] words, bool isFinal)
        {
            if (words.Length == 0) return;
            // Tokens carry their own spacing, as the app joins them as they are.
            var tokens = words.Select((w, i) => new { text = (i == 0 && !_wordsSent ? "" : " ") + w, is_final = isFinal });
            await SendAsync(new { tokens });
            if (isFinal) _wordsSent = true;
        }

        private static async Task<string[]> RecognizeAsync(byte[] pcm, CancellationToken ct)
        {
            var wav = Path.Combine(Path.GetTempPath(), $"privador-stub-{Guid.NewGuid():N}.wav");
            await File.WriteAllBytesAsync(wav, [.. WavHeader(pcm.Length), .. pcm], ct);
            try
            {
                var text = await ProcessRunner.RunAsync("pocketsphinx_continuous", ["-infile", wav, "-logfn", "/dev/null"], null, ct);
                return text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            }
            finally
            {
                File.Delete(wav);
            }
        }

        private static byte[] WavHeader(int dataBytes)
        {
            var header = new byte[44];
            var span = header.AsSpan();
            Encoding.ASCII.GetBytes("RIFF").CopyTo(span);
            BinaryPrimitives.WriteInt32LittleEndian(span[4..], 36 + dataBytes);
            Encoding.ASCII.GetBytes("WAVEfmt ").CopyTo(span[8..]);
            BinaryPrimitives.WriteInt32LittleEndian(span[16..], 16);        // fmt chunk size
            BinaryPrimitives.WriteInt16LittleEndian(span[20..], 1);         // PCM
            BinaryPrimitives.WriteInt16LittleEndian(span[22..], 1);         // mono
            BinaryPrimitives.WriteInt32LittleEndian(span[24..], 16000);     // sample rate
            BinaryPrimitives.WriteInt32LittleEndian(span[28..], 32000);     // byte rate
            BinaryPrimitives.WriteInt16LittleEndian(span[32..], 2);         // block align
            BinaryPrimitives.WriteInt16LittleEndian(span[34..], 16);        // bits per sample
            Encoding.ASCII.GetBytes("data").CopyTo(span[36..]);
            BinaryPrimitives.WriteInt32LittleEndian(span[40..], dataBytes);
            return header;
        }

        // ── Socket ──

        public async Task<(WebSocketMessageType Type, byte[] Data)> ReceiveAsync()
        {
            var buffer = new byte[16 * 1024];
            using var message = new MemoryStream();
            while (true)
            {
                var received = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (received.MessageType == WebSocketMessageType.Close) return (received.MessageType, []);
                message.Write(buffer, 0, received.Count);
                if (received.EndOfMessage) return (received.MessageType, message.ToArray());
            }
        }

        /// <summary>Only one sender at a time: the handler before the worker starts, then the worker.</summary>
        public async Task SendAsync(object answer)
        {
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(answer), WebSocketMessageType.Text, true, CancellationToken.None);
        }
    }
}
