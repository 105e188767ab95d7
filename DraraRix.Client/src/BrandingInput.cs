namespace DraraRix.Client;

// The branding fields a head edits: the school name, its Urdu name,
// the primary color, and optionally the campus address and phone.

public sealed record BrandingInput(
    string SchoolName,
    string SchoolNameUr,
    string PrimaryColor,
    string? CampusAddress = null,
    string? CampusPhone = null);
