using System.Net.Http;
using System.Text.Json.Serialization;
using DraraRix.Client.Http;

namespace DraraRix.Client;

/// <summary>The wire half of setup — everything the rendered apps ask the cloud before there IS a school.</summary>
public sealed class CloudSetup
{
    /// <summary>The one cloud there is.</summary>
    public const string DefaultCloud = "https://cloud.example/";

    private readonly ApiClient _http;

    public CloudSetup(Uri? cloud = null, HttpClient? http = null)
    {
        Cloud = cloud ?? new Uri(DefaultCloud);
        // Base address is the cloud root, so every path below is relative and must not start with
        // a slash, or the root's own path would be dropped.
        _http = new ApiClient(http ?? new HttpClient()) { BaseAddress = Cloud };
    }

    public Uri Cloud { get; }

    public Task<SetupSignedIn> SignInAsync(string login, string password, CancellationToken ct = default) =>
        _http.PostAsync<SetupSignedIn>("computer/sign-in", new { login, password }, ct: ct);

    /// <summary>
    /// Schools come back wrapped in an object, so only the list is handed on.
    /// </summary>
    public async Task<IReadOnlyList<SetupSchool>> SchoolsAsync(string ticket, CancellationToken ct = default)
    {
        var result = await _http.PostAsync<SetupSchools>("computer/schools", new { ticket }, ct: ct);
        return result.Schools;
    }

    /// <summary>
    /// replace asks the cloud to hand the branch's key to this computer even when another main
    /// computer already holds it; false leaves an occupied branch as it is.
    /// </summary>
    public Task<BranchKey> BranchKeyAsync(string ticket, string schoolId, string branchId, string computer,
        bool replace, CancellationToken ct = default) =>
        _http.PostAsync<BranchKey>(
            "computer/branch-key",
            new { ticket, schoolId, branchId, computer, replace },
            ct: ct);

    /// <summary>The Account-branch key for a school whose Account branch is not opened yet, so its owner can do.</summary>
    public Task<BranchKey> OwnerKeyAsync(string ticket, string schoolId, string computer, CancellationToken ct = default) =>
        _http.PostAsync<BranchKey>("computer/owner-key", new { ticket, schoolId, computer }, ct: ct);

    /// <summary>
    /// The only GET here; the choices need no ticket since there is no account yet.
    /// </summary>
    public Task<SignUpChoices> ChoicesAsync(CancellationToken ct = default) =>
        _http.GetAsync<SignUpChoices>("computer/sign-up/choices", ct);

    public Task<PendingSignUp> SignUpAsync(NewCloudSchool school, CancellationToken ct = default) =>
        _http.PostAsync<PendingSignUp>("computer/sign-up", school, ct: ct);

    /// <summary>
    /// Id is the one from SignUpAsync; ResendableAt in the reply says when the next resend may be
    /// asked for.
    /// </summary>
    public Task<PendingSignUp> ResendAsync(string id, CancellationToken ct = default) =>
        _http.PostAsync<PendingSignUp>("computer/sign-up/resend", new { id }, ct: ct);

    /// <summary>
    /// A correct code ends sign-up the same way sign-in does: the returned ticket drives
    /// SchoolsAsync and the key calls.
    /// </summary>
    public Task<SetupSignedIn> VerifyAsync(string id, string code, CancellationToken ct = default) =>
        _http.PostAsync<SetupSignedIn>("computer/sign-up/verify", new { id, code }, ct: ct);
}

// ---------------------------------------------------------------- wire shapes — append-only like everything cloud sends

public sealed record SetupSignedIn(string Ticket, SetupPerson Person, IReadOnlyList<SetupSchool> Schools);

public sealed record SetupPerson(string Name);

public sealed record SetupSchools(IReadOnlyList<SetupSchool> Schools);

/// <summary>
/// MayOwn defaults to false when the cloud leaves it out, so older replies still read.
/// </summary>
public sealed record SetupSchool(
    string Id,
    string Name,
    string Edition,
    string Status,
    string Message,
    IReadOnlyList<SetupBranch> Branches,
    bool MayOwn = false)
{
    /// <summary>Ready to be keyed.</summary>
    public bool IsReady => Status is "ready";
}

/// <summary>
/// MaySetUp and MainComputer are separate facts; a branch with a live main computer is taken, so
/// replacing it goes through BranchKeyAsync with replace set.
/// </summary>
public sealed record SetupBranch(string Id, string Name, string Code, bool MaySetUp, SetupMainComputer? MainComputer);

/// <summary>A live main computer marks a branch taken — a second one in there would be two mains.</summary>
public sealed record SetupMainComputer(DateTimeOffset LastSeen);

/// <summary>The key that binds this computer to a branch.</summary>
public sealed record BranchKey(string Key, string School, string Branch);

/// <summary>The cloud's lists for the longer sign-up form; the editions and presets are in SignUpChoices.cs.</summary>
public sealed partial record SignUpChoices
{
    public IReadOnlyList<string>? Countries { get; init; }
    public IReadOnlyList<SignUpOption>? Schools { get; init; }
    public IReadOnlyList<SignUpOption>? Affiliations { get; init; }
}

public sealed record SignUpOption(string Id, string Name);

/// <summary>One page: name, address, the script and offer, and two people. The name, city, email and
/// phone are the ones in ControlClient.cs.</summary>
public sealed partial record NewCloudSchool
{
    public string? Country { get; init; }
    public string? StateProvince { get; init; }
    public string? Reference { get; init; }
    public string? Script { get; init; }
    public string? OfferPackage { get; init; }
    public string? OfferDetail { get; init; }
    public SignUpPerson? Primary { get; init; }
    public SignUpPerson? Secondary { get; init; }
    public string? CostType { get; init; }
    public string? Cost { get; init; }
    public string? PaymentMethod { get; init; }
    public string? OtherPaymentMethod { get; init; }
    public IReadOnlyList<string>? DemoFeatures { get; init; }
    public string? Concern { get; init; }
}

public sealed record SignUpPerson(
    string Name,
    string Designation,
    string? JobEmail,
    string HomeEmail,
    string? WhatsApp,
    string Username);

/// <summary>
/// Email is where the verification code was sent.
/// </summary>
public sealed partial record PendingSignUp
{
    public string? Email { get; init; }
    public DateTimeOffset? ResendableAt { get; init; }
}
