using System.Collections.Generic;

namespace DraraRix.Client;

// The result of saving the branding: the record as the server holds it
// afterwards, and the message shown to the user with its template and
// arguments.

public sealed record BrandingSaved(
    SchoolBranding Branding,
    string Message,
    string Template,
    IReadOnlyDictionary<string, string> Args);
