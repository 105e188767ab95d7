/*
 * Carries one sibling entry for AdmissionForm.Siblings.
 */
using System.Net.Http.Json;

namespace DraraRix.Client;

/// <summary>
/// Records compare by both string values.
/// </summary>
public sealed record AdmissionSibling(string FullName, string AdmissionNo);
