using System.Net.Http.Json;

namespace DraraRix.Client;

/// <summary>One guardian block for an admission.</summary>
/// <param name="Relation">A relation string, <c>father</c> by default.</param>
public sealed record AdmissionGuardian(string FullName, string Relation = "father", string? Phone = null, string? Cnic = null);
