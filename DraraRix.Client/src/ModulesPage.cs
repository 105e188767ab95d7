using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

// The school's module switchboard as the server holds it: the modules,
// and whether the current user may flip them.

public sealed record ModulesPage(
    [property: JsonPropertyName("can_manage")] bool MayChange,
    IReadOnlyList<ModuleRow> Modules);
