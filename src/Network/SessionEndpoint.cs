/*
 * Posts the user id, plan and mode to the backend's /session route through ApiClient and returns
 * the key from the JSON reply.
 */
using System.Text.Json.Serialization;

namespace PrivaDor.Network;

public static class SessionEndpoint
{
    public static async Task<string> GetKeyAsync(string userId, UserPlan plan, TranscriptionMode mode)
    {
        var request = new Request(
            UserId: userId,
            Plan: plan.RawValue(),
            Mode: mode.RawValue()
        );
        var response = await ApiClient.PostAsync<Response>("/session", request);
        return response.Key;
    }

    /// <summary>
    /// Property attributes give the JSON body the snake_case names user_id, plan and mode, with
    /// plan and mode sent as their raw string values.
    /// </summary>
    private record Request(
        [property: JsonPropertyName("user_id")] string UserId,
        [property: JsonPropertyName("plan")] string Plan,
        [property: JsonPropertyName("mode")] string Mode
    );

    private record Response(
        [property: JsonPropertyName("key")] string Key
    );
}
