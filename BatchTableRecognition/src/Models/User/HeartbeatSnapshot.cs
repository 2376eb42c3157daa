/*
 * Heartbeat result whose ClientConfig defaults to SafeFallback, so a new snapshot starts with the
 * free pool disabled.
 */
namespace BatchTableRecognition.Models.User;

public sealed class HeartbeatSnapshot
{
    public AccountSnapshot Account { get; set; } = new();

    public ClientConfig ClientConfig { get; set; } = ClientConfig.SafeFallback();

    public DateTime NextHeartbeatAt { get; set; }
}
