using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>A stock item, plus the editable fields of its adjust-stock slip.</summary>
public sealed partial class StoreItemRow : ObservableObject {
    private readonly StoreItem _item;
    private readonly IReadOnlyDictionary<string, string> _categories;

    /// <summary>Whether the slip is shown.</summary>
    [ObservableProperty] private bool _open;

    /// <summary>Quantity the supplier delivered.</summary>
    [ObservableProperty] private string _receiveQty = "";

    /// <summary>Unit cost for the receive (prefilled to the current cost).</summary>
    [ObservableProperty] private string _unitCost;

    /// <summary>Supplier invoice number.</summary>
    [ObservableProperty] private string _reference = "";

    /// <summary>Account or wallet that paid.</summary>
    [ObservableProperty] private string _paidFrom = "";

    /// <summary>Supplier of the delivery.</summary>
    [ObservableProperty] private string _supplier = "";

    /// <summary>Correcting quantity — negative removes.</summary>
    [ObservableProperty] private string _adjustQty = "";

    /// <summary>Why the stock is corrected.</summary>
    [ObservableProperty] private string _reason = "";

    public StoreItemRow(StoreItem i, IReadOnlyDictionary<string, string> categories) {
        _item = i;
        _categories = categories;
        // The cost field starts as the current cost in plain form, so a receive at an unchanged
        // price needs no typing.
        _unitCost = SvcText.Plain(_item.CostPrice);
        _paidFrom = "";
        _supplier = "";
    }

    public StoreItem I => _item;
    /// <summary>
    /// An unknown category key is shown by its own raw value instead of failing the lookup.
    /// </summary>
    public string Kind => L.Instance.Get(_categories.GetValueOrDefault(_item.Category, _item.Category));
    public string Reorder => L.T("reorder at :n", ("n", _item.ReorderLevel));
    public string Price => SvcText.N(_item.SalePrice);
    public string Cost => L.T("cost :amount", ("amount", SvcText.N(_item.CostPrice)));
}

/// <summary>One line of the multi-item sale — quantity stays here, not in the tile.</summary>
public sealed partial class StoreSellLine : ObservableObject {
    private readonly Action _changed;

    [ObservableProperty] private string _qty = "";

    public StoreSellLine(StoreItem i, Action changed) {
        _item = i;
        _changed = changed;
    }

    private readonly StoreItem _item;

    public StoreItem I => _item;

    /// <summary>Price, then what's left.</summary>
    public string Meta => SvcText.N(_item.SalePrice) + " · " + L.T(":n left", ("n", _item.OnHand));

    /// <summary>The typed quantity, 0 when left empty or not a positive number.</summary>
    public int Count => int.TryParse(Qty.Trim(), out int q) && q > 0 ? q : 0;

    // Tell the owner when a line changes, so the total can be repainted.
    partial void OnQtyChanged(string value) => _changed();
}

/// <summary>One Quick-price section — its heading and the lines in it.</summary>
public sealed record StoreSellGroup(string Title, IReadOnlyList<StoreSellLine> Lines);

/// <summary>One row of the store ledger.</summary>
public sealed class StoreMoveItem {
    private readonly StoreMove _move;

    public StoreMoveItem(StoreMove m) { _move = m; }

    public StoreMove M => _move;
    public string When => SvcText.When(_move.CreatedAt, "d MMM, h:mm tt");

    /// <summary>
    /// Any kind other than received, sold or returned is read as a correction, and its Reference is
    /// shown as the reason.
    /// </summary>
    public string What => _move.Kind switch {
        "received" => L.Instance.Get("Received"),
        "sold" => L.T("Sold to :name", ("name", _move.Student ?? "")),
        "returned" => L.Instance.Get("Returned"),
        _ => L.T("Corrected: :reason", ("reason", _move.Reference ?? "")),
    };

    public string Label => L.Instance.Get(_move.Kind switch {
        "received" => "Received",
        "sold" => "Sold",
        "returned" => "Returned",
        _ => "Corrected",
    });

    /// <summary>
    /// A move with a student shows name and admission number; otherwise it falls back to Reference,
    /// then to a dash.
    /// </summary>
    public string Who => _move.Student is { Length: > 0 } ? _move.Student + " · " + _move.AdmissionNo
        : _move.Reference ?? "—";

    /// <summary>
    /// Positive moves get a leading "+"; negative ones already carry "-" from the number, and zero
    /// shows as plain "0".
    /// </summary>
    public string Qty => (_move.Qty > 0 ? "+" : "") + _move.Qty;
    public bool In => _move.Qty > 0;
    /// <summary>
    /// A zero or negative unit price shows nothing rather than a zero amount.
    /// </summary>
    public string Price => _move.UnitPrice > 0 ? SvcText.N(_move.UnitPrice) : "";
}
