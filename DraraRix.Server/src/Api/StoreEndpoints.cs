/*
 * Exposes the school store's stock and sales operations over HTTP, with every route on one group
 * that is filtered by a DeviceAuth built with "staff_device". Each handler opens the database from
 * the RequestContext, runs one Store operation and wraps the result with DomainJson.Data. Write
 * routes attach a message from MonthlyFeesEndpoints.Msg. Selling posts the total as a charge on
 * the student's fees.
 */
using DraraRix.Core;
using DraraRix.Core.Access;
using DraraRix.Core.Services;

namespace DraraRix.Server.Api;

public static class StoreEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
        // An empty group name adds no path prefix, so routes keep their paths under the api group
        // while all sharing the filter.
        var g = api.MapGroup("").AddEndpointFilter(new DeviceAuth("staff_device"));

        g.MapGet("store", async (string? q, string? category, bool? low, HttpContext http, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            var st = new Store(db);
            // A null or missing low flag counts as false. An empty category means no category
            // filter. Paging comes from the request.
            var items = await st.ItemsAsync(q, string.IsNullOrEmpty(category) ? null : category, low == true, ListQuery.PageRequest(http.Request));
            // A second listing with an empty search and no filters, passed no page request, is
            // filtered here to active items with stock, so an item with on_hand 0 is left out.
            var on = (await st.ItemsAsync("", null, false)).Where(i => i.is_active && i.on_hand > 0);
            var sum = await st.SummaryAsync();
            var moves = await st.MovesAsync(null, 8);
            // can_sell reflects whether the caller holds "accounts.record", the permission tied to
            // recording in the accounts.
            var canSell = await new Authorizer(db).CanAsync("accounts.record", null);
            return DomainJson.Data(new { items, available = on, summary = sum, moves, categories = Store.Categories, search = q ?? "", can_sell = canSell });
        });

        g.MapPost("store/items", async (Store.ItemInput req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // A null id makes SaveItemAsync create an item, and the new id is returned with status
            // 201.
            var id = await new Store(db).SaveItemAsync(null, req);
            var msg = MonthlyFeesEndpoints.Msg("Item saved.");
            return DomainJson.Data(new { id, msg.message, msg.template, msg.args }, 201);
        });

        g.MapPost("store/items/{id:guid}", async (Guid id, Store.ItemInput req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // The same save with the route id updates that item and answers with the default
            // status.
            await new Store(db).SaveItemAsync(id, req);
            var msg = MonthlyFeesEndpoints.Msg("Item saved.");
            return DomainJson.Data(new { id, msg.message, msg.template, msg.args });
        });

        // Receive stock — and, when "paid_from" names where the money came from, record the purchase too.
        g.MapPost("store/items/{id:guid}/receive", async (Guid id, ReceiveRequest req, RequestContext rc) =>
        {
            // An empty PaidFrom is turned into null, so no purchase is recorded and the shorter
            // message is chosen.
            var paid = string.IsNullOrEmpty(req.PaidFrom) ? null : req.PaidFrom;
            var db = await rc.DbAsync();
            // A missing Qty is passed as 0.
            await new Store(db).ReceiveAsync(id, req.Qty ?? 0, req.UnitCost, req.Reference, paid, req.Supplier);
            var msg = paid is null ? MonthlyFeesEndpoints.Msg("Stock received.")
                : MonthlyFeesEndpoints.Msg("Stock received and the purchase recorded in the accounts.");
            return DomainJson.Data(new { id, msg.message, msg.template, msg.args });
        });

        g.MapPost("store/items/{id:guid}/adjust", async (Guid id, AdjustRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // A missing Reason is passed as an empty string.
            await new Store(db).AdjustAsync(id, req.Qty ?? 0, req.Reason ?? "");
            var msg = MonthlyFeesEndpoints.Msg("Count corrected.");
            return DomainJson.Data(new { id, msg.message, msg.template, msg.args });
        });

        // Sell to a student — the total lands on their school fees.
        g.MapPost("store/sell", async (SellRequest req, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // Qty maps item ids to counts. A missing map becomes an empty dictionary. The call
            // returns the sale together with the student's name.
            var (s, name) = await new Store(db).SellByAdmissionNoAsync(req.AdmissionNo ?? "", req.Qty ?? new Dictionary<Guid, int>());
            // The :name and :amount placeholders are filled from the args pairs that follow.
            var msg = MonthlyFeesEndpoints.Msg("Sold to :name: :amount added to the student’s fees — collect it at the fee counter.",
                ("name", (object)name), ("amount", (object)Money.Format(s.total, true)));
            return DomainJson.Data(new { sale_id = s.sale_id, total = s.total, charge_id = s.charge_id,
                student_name = name, msg.message, msg.template, msg.args }, 201);
        });

        // The stock movement trail — taken, restocked, corrected.
        g.MapGet("store/moves", async (Guid? item, HttpContext http, RequestContext rc) =>
        {
            var db = await rc.DbAsync();
            // The item filter is optional. Search and paging are read from the query string.
            var moves = await new Store(db).MovesAsync(item, ListQuery.Search(http.Request), ListQuery.PageRequest(http.Request));
            return DomainJson.Data(moves);
        });
    }

    /// <summary>
    /// UnitCost arrives as a string and is passed to ReceiveAsync unparsed.
    /// </summary>
    public sealed record ReceiveRequest(int? Qty, string? UnitCost, string? Reference, string? PaidFrom, string? Supplier);
    public sealed record AdjustRequest(int? Qty, string? Reason);
    public sealed record SellRequest(string? AdmissionNo, Dictionary<Guid, int>? Qty);
}
