using System.Windows.Documents;

namespace DraraRix.Desktop.Services.Printing;

/// <summary>
/// One printing job.
///
/// The document is built by a delegate rather than passed in, and called once per
/// copy: a <c>FixedDocument</c> cannot be parented in two places at once, so
/// every copy is a fresh, independent tree.
/// </summary>
public sealed record PrintRequest(
    Func<FixedDocument> Build,
    GroupPrintSettings Settings,
    PageSetup Setup,
    string Title);
