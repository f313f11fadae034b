/*
 * Covers three routes for Listen captions: publishing a line to a live room page, saving and
 * deleting a transcript in the shared local store, and uploading one to the stub backend's
 * history. The network tests share the single stub server from TestSetup.Stub. They poll with
 * Eventually because Publish and UploadToCloud return before their effect shows.
 */
using System.Net.Http;
using PrivaDor.Core;
using PrivaDor.Models;
using PrivaDor.Network;

namespace PrivaDor.Tests;

/// <summary>What Listen mode does with its captions: the live room, the local store and the cloud history.</summary>
public class ListenTests
{
    /// <summary>
    /// One caption has no translation and one does; the saved text shows the translated one as
    /// "hello (hola)".
    /// </summary>
    private static readonly List<MeetingSubtitle> Subtitles =
    [
        new() { Speaker = "You", OriginalText = "hello there" },
        new() { Speaker = "Others", OriginalText = "hola", TranslatedText = "hello" },
    ];

    [Fact]
    public async Task PublishedLineShowsOnTheRoomPage()
    {
        var (baseUrl, _) = await TestSetup.Stub();
        // The angle brackets check that the page escapes the line rather than emitting it as
        // markup.
        LiveRoomEndpoint.Publish("ROOM42", "Ann", "good morning <all>");

        using var http = new HttpClient();
        Assert.True(await TestSetup.Eventually(async () =>
            (await http.GetStringAsync($"{baseUrl}/live/ROOM42?host&lang=en")).Contains("good morning &lt;all&gt;")));
    }

    [Fact]
    public void TranscriptIsSavedLoadedAndDeleted()
    {
        TranscriptStore.Shared.Save(new DateTime(2026, 12, 1, 10, 0, 0), TimeSpan.FromSeconds(95), Subtitles);

        // Assert.Single needs the shared store to hold only this transcript, and the Delete at the
        // end leaves it empty again.
        var saved = Assert.Single(TranscriptStore.Shared.LoadAll());
        Assert.Equal("[You] hello there\n[Others] hello (hola)", saved.Content);
        Assert.Equal(2, saved.SubtitleCount);
        Assert.Equal(95, saved.Duration.TotalSeconds);

        TranscriptStore.Shared.Delete(saved.Id);
        Assert.Empty(TranscriptStore.Shared.LoadAll());
    }

    [Fact]
    public async Task UploadReachesTheCloudHistory()
    {
        var (_, state) = await TestSetup.Stub();
        TranscriptStore.Shared.UploadToCloud("user_listen", DateTime.Now, TimeSpan.FromSeconds(60), Subtitles);

        Assert.True(await TestSetup.Eventually(() =>
        {
            // History is read while holding state's lock, so the read cannot overlap a writer that
            // takes the same lock; the count of 2 matches Subtitles.
            lock (state)
                return Task.FromResult(state.History.Any(e =>
                    e["userId"].GetString() == "user_listen" && e["type"].GetString() == "listen" && e["count"].GetInt32() == 2));
        }));
    }
}
