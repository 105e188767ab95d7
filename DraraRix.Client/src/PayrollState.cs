using System.Text.Json.Serialization;
namespace DraraRix.Client;

/// <summary>Fired by the Payroll page after a successful compute / open / close, so
/// the main window can rebuild the always-visible current-run bar.</summary>
public sealed record PayrollChanged(string Message, string Template,
    IReadOnlyDictionary<string, string> Args, [property: JsonPropertyName("run")] PayrollRunPage Page);

/// <summary>Fired after the admin marks a run's payslips printed; carries the
/// freezable run-period / snapshot documents so the UI can offer "Freeze pack…"
/// and re-open the print dialog on demand (no auto-print).</summary>
public sealed record PayslipsPrinted(PayrollRun Run, IReadOnlyList<FrozenDocument> Documents);
