/*
 * Parses ack status wire strings, inverting AckStatusCodec.ToWire.
 */
namespace CalleLio.Client.Protocol;

public static class AckStatusWire
{
    /// <summary>
    /// Exact, case-sensitive match; null or unknown text gives null.
    /// </summary>
    public static AckStatus? FromWire(string? value) => value switch
    {
        "succeeded" => AckStatus.Succeeded,
        "rejected" => AckStatus.Rejected,
        "stale_layout" => AckStatus.StaleLayout,
        "not_available" => AckStatus.NotAvailable,
        "timed_out" => AckStatus.TimedOut,
        _ => null,
    };
}
