/*
 * Immutable positional record holding one attendance entry's date, day, label and status.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace DraraRix.Client
{
    public sealed record AttendanceDay(
        string Date,
        int Day,
        string Label,
        string Status);
}
