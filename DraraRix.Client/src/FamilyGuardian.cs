namespace DraraRix.Client;

// The family-contact block on a student's profile: the phone numbers on file.
public sealed record FamilyGuardian(string Id, string? FullName, string? Phone);
