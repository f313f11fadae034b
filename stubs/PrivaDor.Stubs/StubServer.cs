namespace PrivaDor.Stubs;

/// <summary>
/// Stand-in for the PrivaDor backend, its sign-in, billing and update feed, and the Soniox
/// speech service, in one local server with in-memory state. Not the real services.
/// </summary>
public static class StubServer
{
    /// <summary>Options: --urls, and --version (the version the update feed offers, default 1.0.0).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton(new StubState { Version = builder.Configuration["version"] ?? "1.0.0" });
        var app = builder.Build();
        app.UseWebSockets();
        BackendRoutes.Map(app);
        app.Map("/transcribe-websocket", SpeechStandIn.HandleAsync);
        return app;
    }
}
