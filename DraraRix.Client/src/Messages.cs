/*
 * JSON records for the messages page and a queued batch, where attributes map the outbox,
 * txn_reminder and cost keys onto List, Reminder and Rates.
 */
using System.Text.Json.Serialization;
namespace DraraRix.Client;

public sealed record MessagesPage(
    MessagingAccount Account,
    [property: JsonPropertyName("outbox")] PagedList<OutboxMessage> List,
    string Status,
    string Batch,
    string Channel,
    IReadOnlyList<MessageBatch> Batches,
    IReadOnlyList<MessageSection> Sections,
    IReadOnlyList<NotificationEvent> Events,
    [property: JsonPropertyName("txn_reminder")] string Reminder,
    bool CanManage,
    [property: JsonPropertyName("cost")] MessageRates Rates,
    string Signature)
{
    /// <summary>
    /// Kept out of JSON; more pages exist when Page is below Pages, or when the total is estimated
    /// and this page is full, e.g. Page 3 of 3, estimated, with 50 items and PerPage 50, gives
    /// true.
    /// </summary>
    [JsonIgnore] public OutboxPage Outbox => new(List.Items, List.Page, List.Page < List.Pages || (List.TotalEstimated && List.Items.Count >= List.PerPage));
}

public sealed record MessagesQueued(
    string BatchId,
    int Recipients,
    int Messages,
    string Message,
    string Template,
    IReadOnlyDictionary<string, string> Args);
