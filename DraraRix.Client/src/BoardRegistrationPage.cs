/*
 * Data records for board registration: each candidate's personal and class details with problems,
 * warnings and a readiness flag, and a page grouping sections, chosen entries, candidates, a
 * religion lookup and a ready count.
 */
using System.Text.Json.Serialization;

namespace DraraRix.Client;
/// <param name="BForm">Civil-registry number (B-form).</param>
/// <param name="FatherCnic">Guardian CNIC.</param>
public sealed record BoardCandidate(
    string Id, string AdmissionNo,
    string Name, string NameUr,
    string FatherName, string Gender,
    string DateOfBirth,
    string BForm,
    string FatherCnic,
    string Mobile,
    string Religion,
    string Nationality,
    string Address, string Section, string RollNo, string Group,
    bool HasPhoto,
    IReadOnlyList<string> Problems,
    IReadOnlyList<string> Warnings,
    bool Ready);

/// <summary>
/// Rows and Ready bind to the JSON keys candidates and ready_count, so renaming them in C# leaves
/// the wire names unchanged.
/// </summary>
public sealed record BoardRegistrationPage(
    IReadOnlyList<BoardSection> Sections,
    IReadOnlyList<string> Chosen,
    [property: JsonPropertyName("candidates")] IReadOnlyList<BoardCandidate> Rows,
    IReadOnlyDictionary<string, string> Religions,
    [property: JsonPropertyName("ready_count")] int Ready);
