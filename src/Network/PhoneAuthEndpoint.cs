/*
 * Wraps two phone-login calls against the API: SendCodeAsync posts a phone number to
 * /auth/send-code, and VerifyAsync posts that number with a code to /auth/phone-login.
 */
using System.Net.Http.Json;

namespace PrivaDor.Network;

public static class PhoneAuthEndpoint
{
    private record SendCodeRequest(string Phone);
    private record SendCodeResponse(bool Success);
    private record VerifyCodeRequest(string Phone, string Code);
    /// <summary>
    /// Unlike the request records, this one is public because VerifyAsync returns it to callers
    /// unchanged.
    /// </summary>
    public record VerifyCodeResponse(string UserId, string Phone, string Plan);

    public static async Task<bool> SendCodeAsync(string phone)
    {
        var response = await ApiClient.PostAsync<SendCodeResponse>("/auth/send-code", new SendCodeRequest(phone));
        // Only the reply's Success flag is returned to callers.
        return response.Success;
    }

    public static async Task<VerifyCodeResponse> VerifyAsync(string phone, string code)
    {
        return await ApiClient.PostAsync<VerifyCodeResponse>("/auth/phone-login", new VerifyCodeRequest(phone, code));
    }
}
