/*
 * Immutable record holding an identifier, integer version, effective-from string and shift.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace DraraRix.Client;

public sealed record TeacherLoadTimetable(
    string Id, int Version, string EffectiveFrom, string Shift);
