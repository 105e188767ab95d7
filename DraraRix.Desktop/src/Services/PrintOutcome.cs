/*
 * Print attempt result: success, message, optional printer name, cancellation.
 */
namespace DraraRix.Desktop.Services;

public sealed record PrintOutcome(bool Ok, string Message, string? Printer = null, bool Cancelled = false);
