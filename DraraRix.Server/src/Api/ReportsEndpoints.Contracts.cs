/*
 * Request bodies for the print, saved-view and setup-section routes; every field is nullable, so
 * missing JSON properties bind as null.
 */
namespace DraraRix.Server.Api;

public static partial class ReportsEndpoints
{
    public sealed record PeriodRequest(string? Preset, string? From, string? To);

    public sealed record SaveViewRequest(string? Route, string? Name, System.Text.Json.JsonElement? Params);

    public sealed record SectionRequest(Guid? ClassId, string? Name, string? Medium, string? Shift);

    public sealed record StatementPrintRequest(bool? Family, string? From, string? To);
}
