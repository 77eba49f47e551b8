namespace BroadcastClient.Models;

/// <summary>
/// One store the signed-in account may link this device to; applying it saves its API key.
/// </summary>
public sealed class StoreOption
{
    public int StoreId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string ApiKey { get; init; } = string.Empty;
}
