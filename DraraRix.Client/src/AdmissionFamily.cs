using System.Net.Http.Json;

namespace DraraRix.Client;

/// <param name="Id">Lookup key.</param>
/// <param name="FamilyCode">Display code.</param>
public sealed record AdmissionFamily(string Id, string FamilyCode, string Name);
