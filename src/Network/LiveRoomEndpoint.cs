/*
 * Posts one transcript fragment to the live room named by the code. It uses the silent
 * fire-and-forget path, so callers neither wait nor see failures.
 */
namespace PrivaDor.Network;

/// <summary>
/// 实时房间的转写推送端点。
/// </summary>
public static class LiveRoomEndpoint
{
    /// <summary>
    /// 发布一段转写文本到实时房间。fire-and-forget，失败静默。
    /// </summary>
    public static void Publish(string roomCode, string speaker, string text, string lang = "auto")
    {
        ApiClient.PostFireAndForget($"/live/{roomCode}", new { speaker, text, lang });
    }
}
