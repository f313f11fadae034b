/*
 * Sends text and a target language code to the backend's /translate route through ApiClient and
 * returns the translated text.
 */
using System.Text.Json.Serialization;

namespace PrivaDor.Network;

public static class TranslateEndpoint
{
    public static async Task<string> TranslateAsync(string text, string targetLang, string userId)
    {
        var request = new Request(
            Text: text,
            TargetLang: targetLang,
            UserId: userId
        );
        var response = await ApiClient.PostAsync<Response>("/translate", request);
        // The reply is trimmed of surrounding whitespace; a null text field falls back to the
        // untrimmed original input rather than returning null.
        return response.Text?.Trim() ?? text;
    }

    private record Request(
        [property: JsonPropertyName("text")] string Text,
        [property: JsonPropertyName("target_lang")] string TargetLang,
        [property: JsonPropertyName("user_id")] string UserId
    );

    private record Response(
        [property: JsonPropertyName("text")] string Text
    );
}
