/*
 * Holds the client's server, web app, update, speech and device identity settings as mutable
 * properties with defaults, plus a derived credential check.
 */
using System.Text.Json.Serialization;

namespace BroadcastClient.Models;

public sealed class ClientConfig
{
    public string Host { get; set; } = "https://api.broadcast.example:65000";
    public string WebAppBaseUrl { get; set; } = "https://pc.broadcast.example";
    public string? UpdateBaseUrl { get; set; }
    public string? VncServerPath { get; set; }
    public string ApiKey { get; set; } = string.Empty;
    public string DeviceId { get; set; } = "PC-CLIENT";
    public string MacAddress { get; set; } = string.Empty;
    public string TtsUrl { get; set; } = "http://203.0.113.15:8080/tts?output=mp3";
    public string? SshProvisionKey { get; set; }

    /// <summary>
    /// JsonIgnore keeps this derived flag out of JSON. It is true only when both ApiKey and
    /// MacAddress hold non-whitespace text.
    /// </summary>
    [JsonIgnore]
    public bool HasCredentials => !string.IsNullOrWhiteSpace(ApiKey) && !string.IsNullOrWhiteSpace(MacAddress);
}
