/*
 * Converts ActionOperation values to and from camelCase wire names; ToWire always yields a name,
 * while FromWire returns null for unknown text.
 */
namespace CalleLio.Client.Protocol;

/// <summary>Wire names for <see cref="ActionOperation"/> (protocol.md §11.2)</summary>
public static class ActionOperationCodec
{
    /// <summary>
    /// Unnamed enum values fall back to "activate".
    /// </summary>
    public static string ToWire(this ActionOperation op) => op switch
    {
        ActionOperation.Activate => "activate",
        ActionOperation.SetValue => "setValue",
        ActionOperation.Scroll => "scroll",
        _ => "activate",
    };

    /// <summary>
    /// Case-sensitive: "SetValue" or "setvalue" return null.
    /// </summary>
    public static ActionOperation? FromWire(string? value) => value switch
    {
        "activate" => ActionOperation.Activate,
        "setValue" => ActionOperation.SetValue,
        "scroll" => ActionOperation.Scroll,
        _ => null,
    };
}
