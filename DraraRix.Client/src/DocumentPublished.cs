using System.Collections.Generic;

namespace DraraRix.Client;

// The reply to a document-publish call: the published version, its
// status, and the message shown to the user with its template and
// arguments.

public sealed record DocumentPublished(
    int Version,
    string Status,
    string Message,
    string Template,
    IReadOnlyDictionary<string, string> Args);
