/*
 * Has the same request and reply shape as PolishEndpoint but posts to /polish-plus.
 */
namespace PrivaDor.Network;

public static class PolishPlusEndpoint
{
    private record Request(string Text, string UserId);

    private record Response(string Text);

    public static async Task<string> PolishAsync(string text, string userId)
    {
        var request = new Request(text, userId);
        var response = await ApiClient.PostAsync<Response>("/polish-plus", request);
        // Only the reply's Text reaches the caller.
        return response.Text;
    }
}
