using System.Linq;
using System.Net.Http.Json;

namespace DraraRix.Client;

/// <param name="Id">Lookup key of the guardian.</param>
public sealed record AdmissionGuardianChoice(string Id, string FullName, string Phone, string Relation);
