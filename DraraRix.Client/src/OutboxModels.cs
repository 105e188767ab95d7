using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>SMS outbox row.</summary>
public sealed record OutboxMessage(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("batch_id")] string? BatchId,
    [property: JsonPropertyName("student_id")] string StudentId,
    [property: JsonPropertyName("guardian_id")] string? GuardianId,
    [property: JsonPropertyName("staff_id")] string? StaffId,
    [property: JsonPropertyName("event")] string Event,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("to_phone")] string ToPhone,
    [property: JsonPropertyName("recipient_name")] string? RecipientName,
    [property: JsonPropertyName("body")] string Body,
    [property: JsonPropertyName("parts")] int Parts,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("hold_reason")] string? HoldReason,
    [property: JsonPropertyName("charge")] decimal Charge,
    [property: JsonPropertyName("attempts")] int Attempts,
    [property: JsonPropertyName("provider_ref")] string? ProviderRef,
    [property: JsonPropertyName("error")] string? Error,
    [property: JsonPropertyName("created_at")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("sent_at")] DateTimeOffset? SentAt,
    [property: JsonPropertyName("delivery")] string? Delivery,
    [property: JsonPropertyName("delivered_at")] DateTimeOffset? DeliveredAt,
    [property: JsonPropertyName("delivery_error")] string? DeliveryError,
    [property: JsonPropertyName("relayed_at")] DateTimeOffset? RelayedAt,
    [property: JsonPropertyName("student")] string Student);

/// <summary>Paged outbox envelope.</summary>
public sealed record OutboxPage(
    [property: JsonPropertyName("messages")] IReadOnlyList<OutboxMessage> Messages,
    [property: JsonPropertyName("page")] int Page,
    [property: JsonPropertyName("has_more")] bool HasMore);
