/*
 * Maps the backend's JSON responses for session creation and device-token refresh onto records
 * with explicit camelCase names, and defines the exception raised for failed calls, which carries
 * the HTTP status and a machine error code.
 */
using System.Text.Json.Serialization;

namespace CalleLio.Client;

public sealed record CreateSessionResponse(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("roomName")] string RoomName,
    [property: JsonPropertyName("livekitUrl")] string LivekitUrl,
    [property: JsonPropertyName("deviceToken")] string DeviceToken,
    [property: JsonPropertyName("deviceSessionToken")] string DeviceSessionToken,
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion);

public sealed record DeviceTokenResponse(
    [property: JsonPropertyName("roomName")] string RoomName,
    [property: JsonPropertyName("livekitUrl")] string LivekitUrl,
    [property: JsonPropertyName("deviceToken")] string DeviceToken,
    [property: JsonPropertyName("identity")] string Identity,
    [property: JsonPropertyName("deviceSessionToken")] string DeviceSessionToken);

public sealed class CalleLioApiException : Exception
{
    /// <summary>
    /// The message becomes Exception.Message; the code is "http_error" or "empty_response" unless
    /// the server's body supplies one.
    /// </summary>
    public CalleLioApiException(int status, string code, string message) : base(message)
    {
        Status = status;
        Code = code;
    }

    public int Status { get; }
    public string Code { get; }
}
