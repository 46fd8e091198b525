/*
 * Converts protocol messages to and from their JSON byte form. Encode writes the envelope fields
 * flat beside the payload's type string, then a nested payload object whose shape follows the
 * payload's runtime class. Decode reads the same layout back and picks the payload class from the
 * type string. Decode turns the parse and shape errors it handles into a null result, so callers
 * simply drop malformed input. BuildMessage fills a fresh envelope with the protocol version, a
 * new command id and UTC send and expiry stamps, ready for Encode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace CalleLio.Client.Protocol;

public static class WireCodec
{
    /// <summary>
    /// Produces one UTF-8 JSON object. Optional envelope and payload fields are omitted when null
    /// rather than written as JSON null, because Decode treats a present property as a value to
    /// read.
    /// </summary>
    public static byte[] Encode(WireMessage message)
    {
        using var stream = new MemoryStream();
        // The writer sits in its own block so that disposing it flushes buffered output into the
        // stream before ToArray reads it; calling ToArray inside the block could return truncated
        // JSON.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            // The type discriminator comes from the payload, not the envelope, and it is what
            // Decode switches on to choose the payload class.
            writer.WriteString("type", message.Payload.Type);
            writer.WriteNumber("protocolVersion", message.Envelope.ProtocolVersion);
            writer.WriteString("sessionId", message.Envelope.SessionId);
            writer.WriteString("commandId", message.Envelope.CommandId);
            writer.WriteNumber("sequence", message.Envelope.Sequence);
            writer.WriteString("sentAt", message.Envelope.SentAt);
            writer.WriteString("expiresAt", message.Envelope.ExpiresAt);
            // An absent layout revision is left out entirely, and Decode maps the missing property
            // back to null.
            if (message.Envelope.LayoutRevision is { } layout)
            {
                writer.WriteNumber("layoutRevision", layout);
            }
            writer.WritePropertyName("payload");
            WritePayload(writer, message.Payload);
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Each case mirrors a branch in Decode, so a property renamed here must be renamed there too
    /// or round-trips break.
    /// </summary>
    private static void WritePayload(Utf8JsonWriter writer, WirePayload payload)
    {
        switch (payload)
        {
            case PointerMovePayload p:
                writer.WriteStartObject();
                writer.WriteNumber("x", p.X);
                writer.WriteNumber("y", p.Y);
                writer.WriteEndObject();
                break;
            case ControlRequestedPayload p:
                writer.WriteStartObject();
                writer.WriteString("agentIdentity", p.AgentIdentity);
                if (p.AgentName != null) writer.WriteString("agentName", p.AgentName);
                if (p.Reason != null) writer.WriteString("reason", p.Reason);
                if (p.ScopeSummary != null) writer.WriteString("scopeSummary", p.ScopeSummary);
                writer.WriteEndObject();
                break;
            case ControlGrantedPayload p:
                writer.WriteStartObject();
                writer.WriteString("agentIdentity", p.AgentIdentity);
                writer.WriteEndObject();
                break;
            case ControlRevokedPayload p:
                writer.WriteStartObject();
                writer.WriteString("agentIdentity", p.AgentIdentity);
                writer.WriteEndObject();
                break;
            case ActionInvokePayload p:
                writer.WriteStartObject();
                writer.WriteString("operation", ActionOperationCodec.ToWire(p.Operation));
                writer.WriteStartObject("normalizedPoint");
                writer.WriteNumber("x", p.NormalizedPoint.X);
                writer.WriteNumber("y", p.NormalizedPoint.Y);
                writer.WriteEndObject();
                // stateVersion is always written, while Decode tolerates its absence by defaulting
                // it to 0.
                writer.WriteNumber("stateVersion", p.StateVersion);
                if (p.TargetHint != null) writer.WriteString("targetHint", p.TargetHint);
                // The value is an arbitrary JSON element copied verbatim with WriteTo, so nested
                // objects and arrays keep their structure.
                if (p.Value is { } value)
                {
                    writer.WritePropertyName("value");
                    value.WriteTo(writer);
                }
                writer.WriteEndObject();
                break;
            case ActionAckPayload p:
                writer.WriteStartObject();
                writer.WriteString("commandId", p.CommandId);
                writer.WriteString("status", AckStatusCodec.ToWire(p.Status));
                if (p.ActionId != null) writer.WriteString("actionId", p.ActionId);
                if (p.Reason != null) writer.WriteString("reason", p.Reason);
                if (p.LatencyMs is { } latency) writer.WriteNumber("latencyMs", latency);
                writer.WriteEndObject();
                break;
            case LayoutDeltaPayload p:
                writer.WriteStartObject();
                writer.WriteNumber("revision", p.Revision);
                writer.WriteStartArray("elements");
                foreach (var element in p.Elements)
                {
                    writer.WriteStartObject();
                    writer.WriteString("id", element.Id);
                    writer.WriteStartObject("rect");
                    writer.WriteNumber("x", element.Rect.X);
                    writer.WriteNumber("y", element.Rect.Y);
                    writer.WriteNumber("w", element.Rect.W);
                    writer.WriteNumber("h", element.Rect.H);
                    writer.WriteEndObject();
                    writer.WriteString("kind", element.Kind);
                    writer.WriteBoolean("enabled", element.Enabled);
                    if (element.Label != null) writer.WriteString("label", element.Label);
                    writer.WriteStartArray("operations");
                    // Operations are written as strings through ActionOperationCodec, the same
                    // mapping Decode uses to read them back.
                    foreach (var op in element.Operations) writer.WriteStringValue(ActionOperationCodec.ToWire(op));
                    writer.WriteEndArray();
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                // Shortcuts are written only when the list is non-null and non-empty, so an empty
                // list comes back from Decode as null.
                if (p.Shortcuts is { Count: > 0 } shortcuts)
                {
                    writer.WriteStartArray("shortcuts");
                    foreach (var shortcut in shortcuts)
                    {
                        writer.WriteStartObject();
                        writer.WriteString("chord", shortcut.Chord);
                        writer.WriteString("label", shortcut.Label);
                        writer.WriteBoolean("enabled", shortcut.Enabled);
                        writer.WriteEndObject();
                    }
                    writer.WriteEndArray();
                }
                writer.WriteEndObject();
                break;
            case KeyInvokePayload p:
                writer.WriteStartObject();
                writer.WriteString("chord", p.Chord);
                writer.WriteEndObject();
                break;
            case SessionEndPayload p:
                writer.WriteStartObject();
                writer.WriteString("endedBy", p.EndedBy);
                if (p.Reason != null) writer.WriteString("reason", p.Reason);
                writer.WriteEndObject();
                break;
            case QualityRequestPayload p:
                writer.WriteStartObject();
                writer.WriteString("profile", p.Profile);
                writer.WriteEndObject();
                break;
            case QualityStatePayload p:
                writer.WriteStartObject();
                writer.WriteString("profile", p.Profile);
                writer.WriteNumber("width", p.Width);
                writer.WriteNumber("height", p.Height);
                writer.WriteNumber("fps", p.Fps);
                writer.WriteNumber("maxBitrate", p.MaxBitrate);
                writer.WriteString("status", p.Status);
                // Capture timing and frame counters are optional and omitted when null.
                if (p.CaptureMs is { } captureMs) writer.WriteNumber("captureMs", captureMs);
                if (p.FramesPublished is { } published) writer.WriteNumber("framesPublished", published);
                if (p.DroppedFrames is { } dropped) writer.WriteNumber("droppedFrames", dropped);
                writer.WriteEndObject();
                break;
            case ConsentStatePayload p:
                writer.WriteStartObject();
                writer.WriteBoolean("controlPreauthorized", p.ControlPreauthorized);
                writer.WriteEndObject();
                break;
            // Any payload class not matched above, including UnknownPayload, goes out as an empty
            // object, so the envelope and type are still sent.
            default:
                writer.WriteStartObject();
                writer.WriteEndObject();
                break;
        }
    }

    /// <summary>
    /// Returns null when the root is not an object, the type is missing or null, a required
    /// property is absent or has the wrong JSON kind, or an operation or status string is not
    /// recognised.
    /// </summary>
    public static WireMessage? Decode(ReadOnlySpan<byte> data)
    {
        try
        {
            // The document is disposed when the method exits, so any element kept in the result
            // must be cloned, as DecodeInvoke does for value.
            using var document = JsonDocument.Parse(data.ToArray());
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            if (!root.TryGetProperty("type", out var typeProp)) return null;
            var type = typeProp.GetString();
            if (type == null) return null;

            // Every envelope field except layoutRevision is required: GetProperty throws
            // KeyNotFoundException when one is absent, and the catch turns that into null. A JSON
            // null string becomes an empty string instead.
            var envelope = new WireEnvelope(
                ProtocolVersion: root.GetProperty("protocolVersion").GetInt32(),
                SessionId: root.GetProperty("sessionId").GetString() ?? "",
                CommandId: root.GetProperty("commandId").GetString() ?? "",
                Sequence: root.GetProperty("sequence").GetInt64(),
                SentAt: root.GetProperty("sentAt").GetString() ?? "",
                ExpiresAt: root.GetProperty("expiresAt").GetString() ?? "",
                LayoutRevision: root.TryGetProperty("layoutRevision", out var rev) ? rev.GetInt32() : null);

            var payloadElement = root.GetProperty("payload");
            // An unrecognised type still yields a message, carrying an UnknownPayload, so its
            // envelope stays readable. Fallbacks such as "agent" for endedBy and "applied" for
            // status apply only when the property holds JSON null, since a missing property
            // throws.
            var payload = type switch
            {
                "pointer.move" => (WirePayload)new PointerMovePayload(
                    payloadElement.GetProperty("x").GetDouble(),
                    payloadElement.GetProperty("y").GetDouble()),
                "control.requested" => new ControlRequestedPayload(
                    payloadElement.GetProperty("agentIdentity").GetString() ?? "",
                    GetOptionalString(payloadElement, "agentName"),
                    GetOptionalString(payloadElement, "reason"),
                    GetOptionalString(payloadElement, "scopeSummary")),
                "control.granted" => new ControlGrantedPayload(
                    payloadElement.GetProperty("agentIdentity").GetString() ?? ""),
                "control.revoked" => new ControlRevokedPayload(
                    payloadElement.GetProperty("agentIdentity").GetString() ?? ""),
                "action.invoke" => DecodeInvoke(payloadElement),
                "action.ack" => DecodeAck(payloadElement),
                "layout.delta" => DecodeLayout(payloadElement),
                "key.invoke" => new KeyInvokePayload(payloadElement.GetProperty("chord").GetString() ?? ""),
                "session.end" => new SessionEndPayload(
                    payloadElement.GetProperty("endedBy").GetString() ?? "agent",
                    GetOptionalString(payloadElement, "reason")),
                "quality.request" => new QualityRequestPayload(payloadElement.GetProperty("profile").GetString() ?? ""),
                "quality.state" => new QualityStatePayload(
                    payloadElement.GetProperty("profile").GetString() ?? "",
                    payloadElement.GetProperty("width").GetInt32(),
                    payloadElement.GetProperty("height").GetInt32(),
                    payloadElement.GetProperty("fps").GetDouble(),
                    payloadElement.GetProperty("maxBitrate").GetInt32(),
                    payloadElement.GetProperty("status").GetString() ?? "applied",
                    payloadElement.TryGetProperty("captureMs", out var captureMs) ? captureMs.GetDouble() : null,
                    payloadElement.TryGetProperty("framesPublished", out var published) ? published.GetInt64() : null,
                    payloadElement.TryGetProperty("droppedFrames", out var dropped) ? dropped.GetInt64() : null),
                "consent.state" => new ConsentStatePayload(payloadElement.GetProperty("controlPreauthorized").GetBoolean()),
                _ => new UnknownPayload(type)
            };
            // Only DecodeInvoke and DecodeAck can yield null here, for an unknown operation or
            // status, and the whole message is then rejected.
            return payload == null ? null : new WireMessage(envelope, payload);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            // Only these error types are absorbed. For example, "sequence":"5" makes GetInt64
            // throw InvalidOperationException and lands here, while other exception types still
            // propagate.
            return null;
        }
    }

    /// <summary>
    /// An operation string that ActionOperationCodec does not recognise makes this return null,
    /// which discards the whole message in Decode.
    /// </summary>
    private static ActionInvokePayload? DecodeInvoke(JsonElement payload)
    {
        var operation = ActionOperationCodec.FromWire(payload.GetProperty("operation").GetString() ?? "");
        if (operation == null) return null;
        var point = payload.GetProperty("normalizedPoint");
        var normalized = new NormalizedPoint(point.GetProperty("x").GetDouble(), point.GetProperty("y").GetDouble());
        // A missing stateVersion defaults to 0 rather than failing.
        var stateVersion = payload.TryGetProperty("stateVersion", out var ver) ? ver.GetInt32() : 0;
        var targetHint = GetOptionalString(payload, "targetHint");
        // Clone detaches the value from the JsonDocument that Decode disposes; without it, the
        // stored element would be unusable once Decode returns.
        JsonElement? value = payload.TryGetProperty("value", out var v) ? v.Clone() : null;
        return new ActionInvokePayload(operation.Value, normalized, stateVersion, targetHint, value);
    }

    /// <summary>
    /// An unrecognised status makes the ack, and therefore the message, null. actionId and reason
    /// become null when absent or not strings, and latencyMs becomes null when absent.
    /// </summary>
    private static ActionAckPayload? DecodeAck(JsonElement payload)
    {
        var status = AckStatusWire.FromWire(payload.GetProperty("status").GetString() ?? "");
        if (status == null) return null;
        return new ActionAckPayload(
            payload.GetProperty("commandId").GetString() ?? "",
            status.Value,
            GetOptionalString(payload, "actionId"),
            GetOptionalString(payload, "reason"),
            payload.TryGetProperty("latencyMs", out var lat) ? lat.GetDouble() : null);
    }

    /// <summary>
    /// Unlike DecodeInvoke, an unrecognised operation string inside an element is skipped rather
    /// than failing. An element listing one recognised and one unrecognised string ends up with a
    /// single operation.
    /// </summary>
    private static LayoutDeltaPayload DecodeLayout(JsonElement payload)
    {
        var elements = new List<LayoutElement>();
        // Each element requires id, rect, kind, enabled and operations; any one missing throws and
        // voids the message.
        foreach (var element in payload.GetProperty("elements").EnumerateArray())
        {
            var rect = element.GetProperty("rect");
            var operations = new List<ActionOperation>();
            foreach (var op in element.GetProperty("operations").EnumerateArray())
            {
                var wire = op.GetString() ?? "";
                if (ActionOperationCodec.FromWire(wire) is { } operation) operations.Add(operation);
            }
            elements.Add(new LayoutElement(
                element.GetProperty("id").GetString() ?? "",
                new NormalizedRect(
                    rect.GetProperty("x").GetDouble(),
                    rect.GetProperty("y").GetDouble(),
                    rect.GetProperty("w").GetDouble(),
                    rect.GetProperty("h").GetDouble()),
                element.GetProperty("kind").GetString() ?? "button",
                element.GetProperty("enabled").GetBoolean(),
                operations,
                GetOptionalString(element, "label")));
        }

        List<KeyShortcut>? shortcuts = null;
        // Shortcuts are read only when present as an array; a property of any other JSON kind is
        // ignored, leaving the list null.
        if (payload.TryGetProperty("shortcuts", out var shortcutsProp) && shortcutsProp.ValueKind == JsonValueKind.Array)
        {
            shortcuts = new List<KeyShortcut>();
            foreach (var shortcut in shortcutsProp.EnumerateArray())
            {
                // A shortcut without an enabled property counts as enabled, and one with enabled
                // false is disabled.
                shortcuts.Add(new KeyShortcut(
                    shortcut.GetProperty("chord").GetString() ?? "",
                    shortcut.GetProperty("label").GetString() ?? "",
                    !shortcut.TryGetProperty("enabled", out var enabled) || enabled.GetBoolean()));
            }
        }

        // revision is read last, so a missing revision still discards the lists already built,
        // through the exception.
        return new LayoutDeltaPayload(payload.GetProperty("revision").GetInt32(), elements, shortcuts);
    }

    /// <summary>
    /// Absent, JSON-null and non-string properties give null instead of throwing, unlike the
    /// GetProperty(...).GetString() calls used for required fields.
    /// </summary>
    private static string? GetOptionalString(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out var prop) && prop.ValueKind == JsonValueKind.String
            ? prop.GetString()
            : null;
    }

    /// <summary>
    /// Each call gets its own GUID command id, while sequence is taken as given, so ordering is the
    /// caller's job. now lets callers pin the clock, and ttl defaults to five seconds. For a send
    /// at 10:00:00.250 UTC with no ttl, sentAt ends in 10:00:00.250Z and expiresAt ends in
    /// 10:00:05.250Z.
    /// </summary>
    public static WireMessage BuildMessage(
        WirePayload payload,
        string sessionId,
        long sequence,
        TimeSpan? ttl = null,
        int? layoutRevision = null,
        DateTimeOffset? now = null)
    {
        var sentAt = now ?? DateTimeOffset.UtcNow;
        // Both stamps convert to UTC and format with the invariant culture and a literal Z, so the
        // text does not depend on the caller's offset or locale. Precision stops at milliseconds,
        // and finer ticks are dropped.
        var envelope = new WireEnvelope(
            ProtocolVersion: CalleLioProtocol.Version,
            SessionId: sessionId,
            CommandId: Guid.NewGuid().ToString(),
            Sequence: sequence,
            SentAt: sentAt.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
            ExpiresAt: (sentAt + (ttl ?? TimeSpan.FromSeconds(5))).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
            LayoutRevision: layoutRevision);
        return new WireMessage(envelope, payload);
    }
}
