using System.Collections.Generic;

namespace DraraRix.Client;

/// <summary>
/// Everything the admission form needs in one bundle.
/// </summary>
public sealed record AdmissionForm(
    IReadOnlyList<AdmissionSection> Sections,
    AdmissionFamily Family,
    IReadOnlyList<AdmissionGuardianChoice> Guardians,
    IReadOnlyList<AdmissionSibling> Siblings,
    IReadOnlyList<string> Rights,
    IReadOnlyList<string> Relations,
    string Today);
