using System.Runtime.CompilerServices;
using PrivaDor.Stubs;
using PrivaDor.Utilities;

namespace PrivaDor.Tests;

internal static class TestSetup
{
    /// <summary>
    /// Runs before any test: AppSettings and TranscriptStore live under ApplicationData, which on
    /// Linux follows XDG_CONFIG_HOME, so a run never writes into the real profile.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryProfile()
    {
        var folder = Path.Combine(Path.GetTempPath(), "privador-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
    }

    private static readonly Lazy<Task<(string BaseUrl, StubState State)>> Server = new(StartStubAsync);

    /// <summary>The stand-in server, started once in this process on a free port, with the app pointed at it.</summary>
    public static Task<(string BaseUrl, StubState State)> Stub() => Server.Value;

    private static async Task<(string, StubState)> StartStubAsync()
    {
        var app = StubServer.Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        var baseUrl = app.Urls.First();
        AppSettings.Set("apiBaseUrl", baseUrl);
        AppSettings.Set("updateUrl", baseUrl + "/version/windows");
        AppSettings.Set("sonioxUrl", baseUrl.Replace("http://", "ws://") + "/transcribe-websocket");
        return (baseUrl, app.Services.GetService(typeof(StubState)) as StubState ?? throw new InvalidOperationException());
    }

    /// <summary>Waits for what a fire-and-forget call does.</summary>
    public static async Task<bool> Eventually(Func<Task<bool>> condition)
    {
        for (int i = 0; i < 50; i++)
        {
            if (await condition()) return true;
            await Task.Delay(100);
        }
        return false;
    }
}
