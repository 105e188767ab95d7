using System.Text.Json;
using DraraRix.Client;

namespace DraraRix.Desktop.Services;

/// <summary>
/// One admission form, from the record on the screen to an open document. The server freezes
/// the snapshot itself, so everything here is <c>this student's form, as printed at this
/// moment</c> - the caller never names fields.
/// </summary>
public static class AdmissionFormPrint
{
    public static async Task OpenAsync(
        DraraRixApi api, DocumentPrinter printer, string studentId, string which)
    {
        // Each call issues a new snapshot on the server before any of it is opened.
        var issued = await api.PrintAdmissionFormAsync(studentId);
        IReadOnlyCollection<string>? only = null;
        if (which is "office" or "guardian")
        {
            // Generic frame, so this names slots it knows rather than semantics.
            // A snapshot without copies - one frozen before this slot existed - has
            // nothing to ask for, and reprints as it was.
            var doc = await api.DocumentAsync(issued.SnapshotId);
            // A copy with no key counts as "", which never equals which, so it cannot be selected.
            var copies = doc.Layout.TryGetProperty("copies", out var c)
                       && c.ValueKind == JsonValueKind.Array
                ? c.EnumerateArray()
                    .Select(e => e.TryGetProperty("key", out var k)
                        ? k.GetString() ?? "" : "").ToList()
                : [];
            if (copies.Contains(which)) only = new[] { which };
        }
        // With only null the whole snapshot opens, every copy included.
        await Views.DocumentWindow.OpenAsync(
            System.Windows.Application.Current.MainWindow,
            printer, issued.SnapshotId, only);
    }
}
