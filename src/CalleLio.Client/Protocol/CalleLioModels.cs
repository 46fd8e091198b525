/*
 * Holds the protocol version that BuildMessage stamps on every envelope, plus the enums for
 * consent levels, action operations and acknowledgement outcomes.
 */
namespace CalleLio.Client.Protocol;

public static class CalleLioProtocol
{
    public const int Version = 1;
}

public enum ConsentLevel
{
    None,
    View,
    Control
}

public enum ActionOperation
{
    Activate,
    SetValue,
    Scroll
}

public enum AckStatus
{
    Succeeded,
    Rejected,
    StaleLayout,
    NotAvailable,
    TimedOut
}
