using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>SMS outbox row.</summary>
public sealed record OutboxMessage(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("batchId")] string? BatchId,
    [property: JsonPropertyName("studentId")] string StudentId,
    [property: JsonPropertyName("guardianId")] string? GuardianId,
    [property: JsonPropertyName("staffId")] string? StaffId,
    [property: JsonPropertyName("event")] string Event,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("toPhone")] string ToPhone,
    [property: JsonPropertyName("recipientName")] string? RecipientName,
    [property: JsonPropertyName("body")] string Body,
    [property: JsonPropertyName("parts")] int Parts,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("holdReason")] string? HoldReason,
    [property: JsonPropertyName("charge")] decimal Charge,
    [property: JsonPropertyName("attempts")] int Attempts,
    [property: JsonPropertyName("providerRef")] string? ProviderRef,
    [property: JsonPropertyName("error")] string? Error,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("sentAt")] DateTimeOffset? SentAt,
    [property: JsonPropertyName("delivery")] string? Delivery,
    [property: JsonPropertyName("deliveredAt")] DateTimeOffset? DeliveredAt,
    [property: JsonPropertyName("deliveryError")] string? DeliveryError,
    [property: JsonPropertyName("relayedAt")] DateTimeOffset? RelayedAt,
    [property: JsonPropertyName("student")] string Student);

/// <summary>Paged outbox envelope.</summary>
public sealed record OutboxPage(
    [property: JsonPropertyName("messages")] IReadOnlyList<OutboxMessage> Messages,
    [property: JsonPropertyName("page")] int Page,
    [property: JsonPropertyName("hasMore")] bool HasMore);
