/*
 * Turns each AckStatus into its snake-case wire string, which AckStatusWire.FromWire reads back.
 */
namespace CalleLio.Client.Protocol;

/// <summary>Snake-case wire names for <see cref="AckStatus"/> (protocol.md §11.3).</summary>
public static class AckStatusCodec
{
    /// <summary>
    /// Unnamed enum values, such as cast integers, go out as "rejected".
    /// </summary>
    public static string ToWire(this AckStatus status) => status switch
    {
        AckStatus.Succeeded => "succeeded",
        AckStatus.Rejected => "rejected",
        AckStatus.StaleLayout => "stale_layout",
        AckStatus.NotAvailable => "not_available",
        AckStatus.TimedOut => "timed_out",
        _ => "rejected",
    };
}
