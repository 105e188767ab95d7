using System.Collections.Generic;
using System.Text.Json;

namespace DraraRix.Client;

// DocumentDraftSaved - reply when a document layout is saved as a draft.
// Carries the layout as opaque JSON, together with the status, the
// message shown to the user and the template and arguments behind it.

public sealed record DocumentDraftSaved(
    int Version,
    string Status,
    JsonElement Layout,
    string Message,
    string Template,
    IReadOnlyDictionary<string, string> Args);
