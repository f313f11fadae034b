/*
 * Posts text with a user ID to /polish through ApiClient.
 */
using System.Net.Http.Json;

namespace PrivaDor.Network;

public static class PolishEndpoint
{
    private record Request(string Text, string UserId);

    private record Response(string Text);

    public static async Task<string> PolishAsync(string text, string userId)
    {
        var request = new Request(text, userId);
        var response = await ApiClient.PostAsync<Response>("/polish", request);
        // Callers get just the reply's Text string, not the wrapper record.
        return response.Text;
    }
}
