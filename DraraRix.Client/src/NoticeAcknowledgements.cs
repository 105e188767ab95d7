using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>One roster row: who is expected, and whether their family read it.</summary>
public sealed record NoticeAckRow(
    string Id, string FullName, string AdmissionNo, string Section,
    NoticeAck Ack);

/// <summary>The per-student read-confirmation breakdown for one notice.</summary>
public sealed record NoticeAcknowledgements(Notice Notice, IReadOnlyList<NoticeAckRow> Rows);
