using System.Collections.Generic;

namespace DraraRix.Client;

// The school's module switchboard as the server holds it: the modules,
// and whether the current user may flip them.

public sealed record ModulesPage(
    bool MayChange,
    IReadOnlyList<ModuleRow> Modules);
