using System.Text.Json.Nodes;
using DraraRix.Core.Sync;
using Xunit;

namespace DraraRix.Tests.Core;

public class PhpJsonTests
{
    [Fact]
    public void Rows_round_trip_through_the_loose_readers()
    {
        var id = Guid.NewGuid();
        var at = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        var rows = PhpJson.Rows([new Dictionary<string, object?>
        {
            ["id"] = id, ["name"] = "Ayesha", ["amount"] = 1250.5m, ["active"] = true, ["at"] = at,
            ["on"] = new DateOnly(2026, 1, 2), ["gone"] = null, ["meta"] = JsonNode.Parse("{\"a\":1}"),
        }]);

        var back = JsonNode.Parse(rows.ToJsonString(PhpJson.Options))!.AsArray();
        var row = back[0]!;
        Assert.Equal(id, PhpJson.Uuid(row, "id"));
        Assert.Equal("Ayesha", PhpJson.Str(row, "name"));
        Assert.Equal("1250.5", PhpJson.Str(row, "amount"));
        Assert.True(PhpJson.Bool(row, "active"));
        Assert.Equal("2026-01-02T03:04:05.000000Z", PhpJson.Str(row, "at"));
        Assert.Equal(new DateTimeOffset(at), PhpJson.Time(PhpJson.Str(row, "at")));
        Assert.Equal("2026-01-02", PhpJson.Str(row, "on"));
        Assert.Null(PhpJson.Str(row, "gone"));
        Assert.Equal("{\"a\":1}", PhpJson.Text(row["meta"]));
    }

    [Fact]
    public void Loose_readers_take_what_PHP_sends_and_refuse_the_rest()
    {
        var o = JsonNode.Parse("""{"n": 5, "flag": "1", "off": 0, "bad": "x", "list": [{"a": 1}, 2, "s", {"b": 2}]}""");

        Assert.Equal("5", PhpJson.Str(o, "n"));
        Assert.True(PhpJson.Bool(o, "flag"));
        Assert.False(PhpJson.Bool(o, "off"));
        Assert.Null(PhpJson.Uuid(o, "bad"));
        Assert.Null(PhpJson.Time("yesterday-ish"));
        Assert.Equal(2, PhpJson.Objects(o, "list").Count());
        Assert.Empty(PhpJson.Objects(o, "missing"));
        Assert.Null(PhpJson.Str(JsonNode.Parse("[1]"), "n"));
    }
}
