using System.Collections.Generic;

namespace DraraRix.Client;

/// <summary>Result of saving a register—what the success screen needs: the
/// cloud row (entryId stamped), the message, and the opening template
/// code/args.</summary>
public sealed record RegisterSaved(
    AttendanceRegister Register,
    string Message,
    string? Template,
    IReadOnlyDictionary<string, string> Args);
