using CalleLio.Client.Actions;

namespace CalleLio.Client.Protocol;

public sealed record ValidationContext(
    string SessionId,
    string SenderIdentity,
    ConsentLevel Consent,
    string ControllerIdentity,
    int CurrentLayoutRevision);

/// <summary>
/// A failed result defaults to Rejected and not silent, so only Ok needs setting.
/// </summary>
public sealed record ValidationResult(
    bool Ok,
    AckStatus AckStatus = AckStatus.Rejected,
    string? Reason = null,
    bool Silent = false)
{
    /// <summary>
    /// Shared instance; records are immutable, so reusing it is fine.
    /// </summary>
    public static readonly ValidationResult Success = new(true);
}
