/*
 * Enumerates five printer conditions: ready, busy, offline, paper out and error.
 */
namespace DraraRix.Desktop.Services.Printing;

public enum PrinterState
{
    Ready,
    Busy,
    Offline,
    PaperOut,
    Error,
}
