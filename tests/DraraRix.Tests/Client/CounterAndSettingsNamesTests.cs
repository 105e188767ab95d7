/*
 * Runs the client against the shared campus server fixture, signed in as the owner, to check that
 * counter pairing, holidays, the fee grid and document drafts reach the server's handlers and read
 * back. Each test makes its own labels, dates or class, so repeated runs against the one database
 * don't collide. The overlapping-plans test also queries fee_plans directly to check the rows the
 * server wrote.
 */
using System.Text.Json;
using DraraRix.Tests.Server;

namespace DraraRix.Client.Tests;

/// <summary>Counter pairing and the settings pages send the names the campus server reads.</summary>
[Collection(ServerCollection.Name)]
public class CounterAndSettingsNamesTests(ServerFixture server)
{
    [Fact]
    public async Task A_counter_pairing_reaches_the_device_checks()
    {
        var api = await server.OwnerApiAsync();
        // This machine already counts as the main PC, so the refusal code shows the pairing passed
        // the API and reached the device checks.
        var e = await Assert.ThrowsAsync<ApiException>(() =>
            api.PairCounterAsync("123456", new DeviceInfo(new string('a', 64), "x64", "Counter 2", "1.0.0")));
        Assert.Equal("device.is_main_pc", e.Code);
    }

    [Fact]
    public async Task A_three_day_holiday_range_is_removed_whole()
    {
        var api = await server.OwnerApiAsync();
        // The random suffix keeps this range apart from holidays left by earlier runs in the
        // shared database.
        var label = "Break " + Guid.NewGuid().ToString("N")[..8];
        // The offset is a whole number of weeks, so the start keeps its weekday while landing
        // somewhere different on each run.
        var monday = new DateOnly(2031, 3, 3).AddDays(7 * Random.Shared.Next(0, 200));
        // Both ends are included, so start to start plus two is three holiday rows.
        Assert.Equal(3, (await api.AddHolidayAsync(monday, monday.AddDays(2), label)).Added);
        var ids = (await api.SettingsCalendarAsync()).Holidays.Where(h => h.Label == label).Select(h => h.Id).ToList();

        // One id goes as the main argument and the other two as the list, so all three days of the
        // range are removed together.
        Assert.Equal(3, (await api.RemoveHolidayAsync(ids[0], ids.Skip(1).ToList())).Removed);
        Assert.DoesNotContain((await api.SettingsCalendarAsync()).Holidays, h => h.Label == label);
    }

    [Fact]
    public async Task The_fee_grid_saves_its_amounts()
    {
        var api = await server.OwnerApiAsync();
        var page = await api.FeeSettingsAsync();
        // The first class and the first fee head listed are used. The Id! only tells the compiler
        // the head's id is not null.
        var (cls, head) = (page.Classes[0].Id, page.Heads[0].Id!);
        // The map goes class id to fee head id to amount, with the change taking effect from
        // today.
        var saved = await api.SaveFeeStructureAsync(new Dictionary<string, IReadOnlyDictionary<string, decimal?>>
            { [cls] = new Dictionary<string, decimal?> { [head] = 1234.50m } }, DateOnly.FromDateTime(DateTime.Today));

        Assert.True(saved.Changed > 0);
        Assert.Contains((await api.FeeSettingsAsync()).Plans, p => p.ClassId == cls && p.FeeHeadId == head && p.Amount == 1234.50m);
    }

    [Fact]
    public async Task A_fee_saved_again_from_an_earlier_date_leaves_no_overlapping_plans()
    {
        var api = await server.OwnerApiAsync();
        // A fresh class starts with no fee plans, so any overlap counted below comes only from the
        // three saves here.
        var cls = (await api.SaveClassAsync(null, "Fees " + Guid.NewGuid().ToString("N")[..6], null, 95)).Id;
        var head = (await api.FeeSettingsAsync()).Heads[0].Id!;
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Saves a single amount for this class and head, effective the given number of days from
        // today.
        Task Save(decimal amount, int days) => api.SaveFeeStructureAsync(new Dictionary<string, IReadOnlyDictionary<string, decimal?>>
            { [cls] = new Dictionary<string, decimal?> { [head] = amount } }, today.AddDays(days));
        await Save(1000m, 10);
        await Save(2000m, 40);   // the first plan now ends on day 39
        await Save(3000m, 20);   // earlier than the last change

        // The overlap check reads fee_plans directly as the database owner rather than through the
        // API.
        await using var db = new Npgsql.NpgsqlConnection(ServerFixture.Connection("eb_owner", ServerFixture.Database));
        // The self-join pairs plans for the same session, class and head, and a.id < b.id counts
        // each pair only once. Each daterange includes both ends ('[]'), a null effective_to
        // leaves it open-ended, and && is true when two ranges share any day.
        Assert.Equal(0L, await Dapper.SqlMapper.ExecuteScalarAsync<long>(db, """
            SELECT count(*) FROM fee_plans a JOIN fee_plans b ON a.id < b.id AND a.session_id = b.session_id AND a.class_id = b.class_id AND a.fee_head_id = b.fee_head_id
            WHERE a.class_id = @c AND daterange(a.effective_from, a.effective_to, '[]') && daterange(b.effective_from, b.effective_to, '[]')
            """, new { c = Guid.Parse(cls) }));
    }

    [Fact]
    public async Task A_document_draft_keeps_its_checklist_and_fields()
    {
        var api = await server.OwnerApiAsync();
        // The checklist is newline-separated text, and each line becomes one item of the stored
        // array.
        await api.SaveDocumentDraftAsync("admission_form", new DocumentDraft(Checklist: "B-form copy\nTwo photos", Fields: "Blood group"));

        var layout = (await api.DocumentDesignAsync("admission_form")).State.Layout;
        // Reads one array from the saved layout JSON as plain strings, so the stored items can be
        // compared with the lines that were sent.
        string[] Items(string key) => [.. layout.GetProperty(key).EnumerateArray().Select(i => i.GetString()!)];
        Assert.Equal(["B-form copy", "Two photos"], Items("checklist"));
        Assert.Equal(["Blood group"], Items("fields"));
    }
}
