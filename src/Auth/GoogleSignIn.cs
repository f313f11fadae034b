using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using PrivaDor.Network;

namespace PrivaDor.Auth;

/// <summary>
/// Desktop loopback sign-in: the backend's Google page runs in the default browser and redirects
/// back to a listener on this machine with the account and its tokens.
/// </summary>
public static class GoogleSignIn
{
    /// <summary>
    /// How long to wait for the browser to come back before giving up with a TimeoutException.
    /// </summary>
    private static readonly TimeSpan RedirectTimeout = TimeSpan.FromMinutes(3);

    public static async Task<AuthResult> SignInAsync()
    {
        // HttpListener rejects a prefix that does not end in a slash. The same string goes to the
        // backend, so the redirect lands on this listener.
        var redirectUri = $"http://127.0.0.1:{FreePort()}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(redirectUri);
        // The listener starts before the browser opens, so an early redirect still finds it.
        listener.Start();

        var url = $"{ApiClient.BaseUrl}/auth/google?redirect_uri={Uri.EscapeDataString(redirectUri)}";
        // UseShellExecute opens the URL in the default browser. Without it, Process.Start tries to
        // run the URL as a program.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

        var contextTask = listener.GetContextAsync();
        if (await Task.WhenAny(contextTask, Task.Delay(RedirectTimeout)) != contextTask)
            throw new TimeoutException("The sign-in page did not come back.");
        var context = await contextTask;

        var query = context.Request.QueryString;
        var page = Encoding.UTF8.GetBytes(
            "<html><body><p>PrivaDor: you can close this window and return to the app.</p></body></html>");
        context.Response.ContentType = "text/html; charset=utf-8";
        await context.Response.OutputStream.WriteAsync(page);
        // The browser gets its page before the query is checked, so the tab is answered even when
        // sign-in fails.
        context.Response.Close();

        var email = query["email"];
        var accessToken = query["access_token"];
        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(accessToken))
            throw new InvalidOperationException("Sign-in did not return an account.");
        // Name and refresh token may be null. Only email and access token are required.
        return new AuthResult(email, query["name"], accessToken, query["refresh_token"]);
    }

    /// <summary>
    /// Port 0 lets the OS pick a free loopback port. The probe is stopped at once so HttpListener
    /// can bind that port.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
