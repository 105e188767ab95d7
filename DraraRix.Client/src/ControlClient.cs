using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>
/// Sign-up awaiting phone confirmation; ResendIn is the wait before another code may be requested.
/// </summary>
public sealed partial record PendingSignUp(string Id, string Phone, int ResendIn);

/// <summary>
/// Every field, including fees, is carried as a string.
/// </summary>
public sealed partial record NewCloudSchool(
    string SchoolName, string CampusName, string City, string Preset,
    string MonthlyTuition, string OwnerName,
    string Email, string Phone, string Password,
    string Edition, string Plan, string Period);
