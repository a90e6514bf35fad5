/*
 * Holds one deposit attempt as stored in the history JSON. A JSON entry lacking Amount or Status
 * fails deserialization, and the local time is derived on read, never stored.
 */
using Newtonsoft.Json;

namespace Nordatra.Ipat;

/// <summary>
/// IPAT入金 1 件分の結果。
/// </summary>
public sealed class DepositHistoryEntry
{
    public string Id { get; set; } = string.Empty;

    public bool IsPending { get; set; }

    [JsonProperty(Required = Required.Always)]
    public int Amount { get; set; }

    [JsonProperty(Required = Required.Always)]
    public VoteResultStatus Status { get; set; }

    public DateTime DepositedAtUtc { get; set; }

    [JsonIgnore]
    public DateTime DepositedAtLocal => DepositedAtUtc.ToLocalTime();

    public bool IsVerified { get; set; }

    public string Message { get; set; } = string.Empty;
}
