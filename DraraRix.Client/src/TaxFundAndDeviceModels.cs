using System.Text.Json.Serialization;
namespace DraraRix.Client;

// Wave 25 wire models that have no local entity type to borrow.

/// <summary>A provident fund: its members, payouts, loans and total.</summary>
public sealed record ProvidentFund(
	IReadOnlyList<FundMember> Members,
	IReadOnlyList<FundPayout> Payouts,
	IReadOnlyList<FundLoan> Loans,
	decimal Total);

/// <summary>The employee Tax &amp; Fund centre for a year (Payroll/TaxAndFundPage):
/// the tax year with its annual certificates and the provident fund.</summary>
public sealed record TaxAndFundPage(
	int Year,
	[property: JsonPropertyName("this_year")] int Current,
	[property: JsonPropertyName("data")] TaxYearSummary Tax,
	IReadOnlyList<TaxCertificate> Certificates,
	[property: JsonPropertyName("members")] ProvidentFund Fund,
	bool CanApprove,
	string Ntn);

/// <summary>The tax certificates printed for a year.</summary>
public sealed record TaxCertificatesPrinted(
	int Year,
	IReadOnlyList<FrozenDocument> Documents);

// Models for this build's own security screens.

/// <summary>This machine.</summary>
public sealed record DeviceInfo(
	string? Fingerprint,
	string? Hardware,
	string Name,
	string AppVersion);

/// <summary>The licence state shown on the Security screen.</summary>
public sealed partial record LicenceBannerInfo(
	string Level,
	string Code,
	string Message,
	string? Template,
	IReadOnlyDictionary<string, string>? Args);

/// <summary>How full the licence is.</summary>
public sealed partial record LicenceSeats(
	[property: System.Text.Json.Serialization.JsonPropertyName("allowed")] int Used,
	int? Limit,
	int Counters);
