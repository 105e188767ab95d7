using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace DraraRix.Client;

/// <summary>One thread's full detail payload — ticket + messages + categories.</summary>
public sealed record SupportThread(
    SupportTicket Ticket,
    IReadOnlyList<SupportMessage> Messages,
    IReadOnlyList<SupportCategory> Categories);

/// <summary>Returned when a ticket is opened — carries its id together with the message,
/// its template and the template arguments.</summary>
public sealed record TicketOpened(string Id, string Message, string Template,
    IReadOnlyDictionary<string, string> Args);

/// <summary>A single file attachment for ticket submit / reply.</summary>
public sealed record SupportFile(byte[] Content, string FileName);

/// <summary>Bank-transfer / wallet destination for manual subscription payments.</summary>
public sealed record PayTo(
    string BankName, string AccountTitle, string AccountNo,
    string Iban, string IbanGrouped,
    string Jazzcash, string JazzcashTitle,
    string Easypaisa, string EasypaisaTitle,
    string Instructions, bool HasBank);
