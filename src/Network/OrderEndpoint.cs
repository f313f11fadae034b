namespace PrivaDor.Network;

/// <summary>
/// Checks payment order status via the PrivaDor backend.
/// </summary>
public static class OrderEndpoint
{
    public record OrderStatus(string Status, string Plan, string Period);

    public static async Task<OrderStatus> CheckStatusAsync(string orderId)
    {
        // orderId is placed in the path as given, without escaping.
        return await ApiClient.GetAsync<OrderStatus>($"/order/{orderId}/status");
    }
}
