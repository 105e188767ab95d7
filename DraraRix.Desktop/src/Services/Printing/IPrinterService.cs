/*
 * Declares printer listing, print sending, and an IsFake flag exposed to callers.
 */
namespace DraraRix.Desktop.Services.Printing;

public interface IPrinterService
{
    bool IsFake { get; }
    IReadOnlyList<InstalledPrinter> List();
    PrintSent Send(PrintRequest request);
}
