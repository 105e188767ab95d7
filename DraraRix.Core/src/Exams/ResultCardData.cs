using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraraRix.Core.Exams;

/// <summary>
/// A published result card as frozen in <c>document_snapshots.data</c> (kind result_card): the
/// student's lines and totals at the version published, with the scale's bands, parts, attendance
/// and remarks. Combined results, the gazette and reports read cards back through <see cref="CardJson"/>.
/// </summary>
public sealed class ResultCardData
{
    public Guid exam_id { get; set; }
    public string exam { get; set; } = "";
    public int version { get; set; }
    public string section { get; set; } = "";
    public string? medium { get; set; }
    public CardStudent student { get; set; } = new("", null, "", null);
    public List<ResultLine> lines { get; set; } = [];
    public List<SubjectTotal> subjects { get; set; } = [];
    public string pass_rule { get; set; } = "each_paper";
    public string obtained { get; set; } = "0";
    public string max { get; set; } = "0";
    public double? percentage { get; set; }
    public string? grade { get; set; }
    public string result { get; set; } = "incomplete";
    public int? position { get; set; }
    public int ranked_out_of { get; set; }
    public List<Band> bands { get; set; } = [];
    public List<PartInfo>? parts { get; set; }
    public string? published_at { get; set; }
    public string? correction_reason { get; set; }
    public CardAttendance? attendance { get; set; }
    public CardRemarks? remarks { get; set; }
    public string? scale_name { get; set; }
}

/// <summary>Reads frozen result-card JSON and the grade bands stored beside it; numbers written as strings are read too.</summary>
public static class CardJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    public static ResultCardData Read(string json) => JsonSerializer.Deserialize<ResultCardData>(json, Options) ?? new ResultCardData();
}
