using DraraRix.Client;

namespace DraraRix.Desktop.Support;

/// <summary>
/// The navigation menu as a person has arranged it: groups with their own order, items that
/// can hide on their own, favourites pinned to the top, and the whole thing rearranged with
/// nothing but the keyboard.
///
/// Two rules decide what you see: the arrangement the person made, and what their role allows.
/// The first never overrides the second — an item restricted to `accounts.view` simply is not
/// shown, whatever a saved layout says. What the arrangement can do is only ever *narrower*.
/// </summary>
public static partial class MenuPlan
{
    /// <summary>The pseudo-group favourites render into.</summary>
    public const string Favourites = "favourites";
    /// <summary>
    /// Declaration order is the fallback for labels only; the order a person first sees comes from
    /// Order, per persona.
    /// </summary>
    public static readonly IReadOnlyList<(string Key, string Label)> Groups =
    [
        ("today",      "Today"),
        ("fees",       "Fees"),
        ("students",   "Students"),
        ("academics",  "Attendance & academics"),
        ("exams",      "Exams & results"),
        ("staff",      "Staff"),
        ("accounts",   "Accounts"),
        ("messages",   "Messages & notices"),
        ("services",   "Campus services"),
        ("reports",    "Reports"),
        ("settings",   "Settings"),
    ];

    /// <summary>
    /// A key missing from Groups yields a default tuple whose Label is null, so the key itself is
    /// shown.
    /// </summary>
    public static string GroupLabel(string key) =>
        key == Favourites ? "Favourites" : Groups.FirstOrDefault(g => g.Key == key).Label ?? key;

    /// <summary>
    /// Each persona's default group order. A catalogue group missing from a list is appended after
    /// it by Default.
    /// </summary>
    private static readonly Dictionary<string, string[]> Order = new()
    {
        ["owner"]      = ["today", "reports", "fees", "students", "academics", "exams", "staff", "accounts", "messages", "services", "settings"],
        ["cashier"]    = ["fees", "today", "students", "reports", "accounts", "messages", "academics", "exams", "staff", "services", "settings"],
        ["teacher"]    = ["today", "academics", "exams", "students", "messages", "staff", "services", "fees", "accounts", "reports", "settings"],
        ["accountant"] = ["accounts", "fees", "reports", "today", "students", "staff", "messages", "academics", "exams", "services", "settings"],
        ["staff"]      = ["today", "fees", "students", "academics", "exams", "staff", "accounts", "messages", "services", "reports", "settings"],
    };

    /// <summary>
    /// First match wins, so someone with both settings.manage and fees.collect is treated as owner,
    /// not cashier.
    /// </summary>
    public static string Persona(IReadOnlyCollection<string> perms)
    {
        bool Has(params string[] ps) => ps.Any(perms.Contains);
        if (Has("settings.manage", "roles.manage")) return "owner";
        if (Has("fees.collect")) return "cashier";
        if (Has("attendance.mark", "marks.enter", "diary.post")) return "teacher";
        if (Has("accounts.view")) return "accountant";
        return "staff";
    }

    /// <summary>
    /// Items to put at the head of a group for a persona, in this order; ids absent from the
    /// catalogue are skipped.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string[]>> Lead = new()
    {
        ["owner"]      = new() { ["today"] = ["app.home", "app.attendance.today", "app.today"] },
        ["teacher"]    = new() { ["today"] = ["app.today", "app.attendance.today", "app.home"],
                                  ["academics"] = ["app.timetable", "app.diary"] },
        ["cashier"]    = new() { ["fees"] = ["app.counter", "app.cashier"] },
        ["accountant"] = new() { ["accounts"] = ["app.accounts", "app.accounts.book"] },
        ["staff"]      = new()
    };

    // ----- defaulting and reconciliation -------------------------------------------------

    public static bool DefaultCollapsed(string persona, string group) =>
        group == "settings" && persona != "owner";

    /// <summary>
    /// An explicit saved choice beats the default, so a person can open or fold settings either way
    /// and keep it.
    /// </summary>
    public static bool IsCollapsed(MenuLayout state, string persona, string group) =>
        state.Collapsed.TryGetValue(group, out var c) ? c : DefaultCollapsed(persona, group);

    public static MenuLayout Default(
        IReadOnlyList<MenuEntry> catalogue, string persona)
    {
        // An unknown persona falls back to the staff order rather than failing.
        var order = Order.GetValueOrDefault(persona) ?? Order["staff"];
        var lead = Lead.GetValueOrDefault(persona) ?? [];
        var state = new MenuLayout();
        // Groups the persona order does not list still get placed, after the listed ones, in
        // first-seen catalogue order.
        foreach (var g in order.Concat(
            catalogue.Select(e => e.Group).Distinct().Where(g => !order.Contains(g))))
        {
            var brings = catalogue.Where(e => e.Group == g).Select(e => e.Id).ToList();
            // Filtering by brings keeps a lead id out of a group it does not belong to and drops
            // ids not built today.
            var leads = (lead.GetValueOrDefault(g) ?? [])
                .Where(brings.Contains).ToList();
            state.Groups.Add(new MenuLayoutGroup
            {
                Key = g,
                Items = [.. leads, .. brings.Except(leads)],
            });
        }
        return state;
    }

    /// <summary>
    /// The menu someone left - merged into the catalogue that is actually built today.
    ///
    /// Reconciliation, not migration: a group or an item that no longer exists is forgotten,
    /// one that appeared since is slotted directly after the nearest neighbour that was
    /// already positioned, so an item a team gained keeps the neighbourhood it was gained in.
    /// </summary>
    public static MenuLayout Resolve(
        IReadOnlyList<MenuEntry> catalogue, string persona, MenuLayout saved)
    {
        // Defaults are built even when a layout was saved: they supply the groups and items that
        // exist today.
        var defaults = Default(catalogue, persona);
        if (saved is null) return defaults;

        var known = defaults.Groups.Select(g => g.Key).ToList();
        var savedGroups = new Dictionary<string, List<string>>();
        // TryAdd keeps the first of duplicate group keys, so a repeated group in a saved file
        // cannot overwrite it.
        foreach (var g in saved.Groups) savedGroups.TryAdd(g.Key, g.Items);

        // Groups first, so a new group's items land in one place.
        var groups = savedGroups.Keys.Where(known.Contains).ToList();
        // A group unknown to the saved layout goes right after its nearest earlier default
        // neighbour already in the list, or first if it has none. E.g. saved [fees, today] with
        // new "exams" default-following "today" gives [fees, today, exams].
        for (var i = 0; i < known.Count; i++)
        {
            if (groups.Contains(known[i])) continue;
            var at = 0;
            for (var n = i - 1; n >= 0; n--)
            {
                var p = groups.IndexOf(known[n]);
                if (p >= 0) { at = p + 1; break; }
            }
            groups.Insert(at, known[i]);
        }

        // Shared across groups: an id saved in two groups stays only in the first, and saved ids
        // are also marked so the pass below adds only new ones.
        var placed = new HashSet<string>(StringComparer.Ordinal);
        var items = groups.ToDictionary(g => g, g =>
            (savedGroups.GetValueOrDefault(g) ?? []).Where(placed.Add).ToList());

        foreach (var dg in defaults.Groups)
        {
            for (var i = 0; i < dg.Items.Count; i++)
            {
                var id = dg.Items[i];
                // Ids already placed from the saved layout keep their saved spot, even if it is in
                // another group.
                if (!placed.Add(id)) continue;
                // Exists because groups holds every default key; the saved-only groups were
                // dropped when groups was built.
                var into = items[dg.Key];
                var at = 0;
                for (var n = i - 1; n >= 0; n--)
                {
                    // Looks for the nearest earlier default neighbour in the saved order. Saved
                    // [a, c] with default [a, b, c] gives [a, b, c]; with no earlier neighbour the
                    // item goes first.
                    var p = into.IndexOf(dg.Items[n]);
                    if (p >= 0) { at = p + 1; break; }
                }
                into.Insert(at, id);
            }
        }

        // Hidden and favourite ids are kept even if the item no longer exists; Visible skips those
        // by lookup.
        return new MenuLayout
        {
            Groups = [.. groups.Select(g => new MenuLayoutGroup { Key = g, Items = items[g] })],
            Hidden = [.. saved.Hidden.Distinct()],
            Favourites = [.. saved.Favourites.Distinct()],
            Collapsed = new(saved.Collapsed),
        };
    }

    // ----- the part of the menu someone may actually see --------------------------------

    /// <summary>A group as it should render: its key, and the entries it shows, in order.</summary>
    /// <summary>
    /// Whether a role may see an entry: one with no permission is for everyone, and one naming
    /// several ("a|b") needs any of them.
    /// </summary>
    public static bool Allows(MenuEntry entry, IReadOnlyCollection<string> perms) =>
        entry.Permission is not { Length: > 0 } p || p.Split('|').Any(perms.Contains);

    public sealed record Shown(string Key, IReadOnlyList<MenuEntry> Items);

    /// <summary>
    /// The menu with permissions applied and, unless <paramref name="withHidden"/> - used by
    /// the editor, which has to show the hidden things in order to unhide them - the things
    /// this person has hidden left out. Favourites is always rendered first, as a group of
    /// its own.
    /// </summary>
    public static IReadOnlyList<Shown> Visible(
        IReadOnlyList<MenuEntry> catalogue, MenuLayout state,
        IReadOnlyCollection<string> perms, bool withHidden = false)
    {
        // ToDictionary throws on a duplicate Id, so catalogue ids must be unique.
        var byId = catalogue.ToDictionary(e => e.Id);
        var hidden = state.Hidden.ToHashSet();

        // Permission is checked even with withHidden set, so the editor never shows what the role
        // forbids.
        IEnumerable<MenuEntry> Seen(IEnumerable<string> ids) =>
            ids.Select(id => byId.TryGetValue(id, out var e) && Allows(e, perms)
                          && (withHidden || !hidden.Contains(id))
                ? e : null)
               .OfType<MenuEntry>();

        var shown = new List<Shown>();
        var pinned = Seen(state.Favourites).ToList();
        // Empty groups are left out, including favourites when none is visible.
        if (pinned.Count > 0) shown.Add(new(Favourites, pinned));
        foreach (var g in state.Groups)
        {
            var els = Seen(g.Items).ToList();
            if (els.Count > 0) shown.Add(new(g.Key, els));
        }
        return shown;
    }

    // ----- editing -----------------------------------------------------------------------
    //
    // Each operation works on the arrangement and says whether it changed anything. Only a
    // change needs saving.

    public static bool MoveGroup(MenuLayout state, string key, int to)
    {
        var from = state.Groups.FindIndex(g => g.Key == key);
        if (from < 0) return false;
        // An out-of-range target clamps to the first or last slot rather than failing.
        to = Math.Clamp(to, 0, state.Groups.Count - 1);
        if (to == from) return false;   // already there: nothing to save
        var g = state.Groups[from];
        state.Groups.RemoveAt(from);
        state.Groups.Insert(to, g);
        return true;
    }

    /// <summary>
    /// Moves an item: into another group when that group is named (dragging it across), and
    /// into position <paramref name="before"/> when that is named, otherwise to the end the
    /// way reaching the bottom of a group down a keyboard takes you there.
    /// </summary>
    public static bool MoveItem(MenuLayout state, string id, string group, string? before)
    {
        var to = state.Groups.FirstOrDefault(g => g.Key == group);
        var from = state.Groups.FirstOrDefault(g => g.Items.Contains(id));
        // Moving an item before itself would remove it and find no anchor, so it is refused
        // outright.
        if (to is null || from is null || before == id) return false;

        var a = from.Items.IndexOf(id);
        from.Items.Remove(id);
        // The anchor is looked up after removal, so within one group the index already accounts
        // for the gap.
        var b = before is null ? -1 : to.Items.IndexOf(before);
        if (b < 0) to.Items.Add(id); else to.Items.Insert(b, id);
        // Reports a change only if the group or the index differs, so a drop in place needs no
        // save.
        return from != to || to.Items.IndexOf(id) != a;
    }

    /// <summary>
    /// One step within a list as *shown*, not as stored. The two differ once permissions hide
    /// something: arrow presses operate on what is on screen, so the item passes the entry it
    /// is visually swapping with instead of appearing to do nothing.
    /// </summary>
    public static bool StepItem(MenuLayout state, string id, int step, Func<string, bool> visible)
    {
        var group = state.Groups.FirstOrDefault(x => x.Items.Contains(id));
        if (group is null) return false;
        // The moving item is kept even if visible says no, so it can still be found in the shown
        // list.
        var shown = group.Items.Where(i => i == id || visible(i)).ToList();
        var at = shown.IndexOf(id) + step;
        if (at < 0 || at >= shown.Count) return false;
        var other = shown[at];
        (group.Items[group.Items.IndexOf(id)], group.Items[group.Items.IndexOf(other)]) =
            (group.Items[group.Items.IndexOf(other)], group.Items[group.Items.IndexOf(id)]);
        return true;
    }

    public static bool StepFavourite(MenuLayout state, string id, int step)
    {
        var at = state.Favourites.IndexOf(id);
        var to = at + step;
        if (at < 0 || to < 0 || to >= state.Favourites.Count) return false;
        (state.Favourites[at], state.Favourites[to]) = (state.Favourites[to], state.Favourites[at]);
        return true;
    }

    /// <summary>
    /// Hiding and favouriting are independent lists; this does not touch favourites.
    /// </summary>
    public static bool SetHidden(MenuLayout state, string id, bool hidden)
    {
        if (hidden == state.Hidden.Contains(id)) return false;
        if (hidden) state.Hidden.Add(id); else state.Hidden.Remove(id);
        return true;
    }

    public static bool SetFavourite(MenuLayout state, string id, bool favourite)
    {
        if (favourite == state.Favourites.Contains(id)) return false;
        // Pinning an item also unhides it, so a favourite is not made invisible by an older hide.
        if (favourite) { state.Favourites.Add(id); state.Hidden.Remove(id); }
        else state.Favourites.Remove(id);
        return true;
    }

    public static bool SetCollapsed(MenuLayout state, string persona, string group, bool collapsed)
    {
        // Compares with the effective state, so writing the value the default already gives is not
        // counted as a change.
        if (IsCollapsed(state, persona, group) == collapsed) return false;
        state.Collapsed[group] = collapsed;
        return true;
    }

    /// <summary>
    /// Whether a catalogue entry matches a search, for highlighting in the editor: every word
    /// of the query has to occur in the texts, with case, marks and Urdu letter variants folded.
    /// </summary>
    public static bool Matches(string query, params string?[] texts)
    {
        var qs = Fold(query).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // An empty or blank query matches everything.
        if (qs.Length == 0) return true;
        var hay = string.Join(" ", texts.Where(t => !string.IsNullOrEmpty(t)).Select(t => Fold(t!)));
        return qs.All(w => hay.Contains(w, StringComparison.Ordinal));
    }

    private static string Fold(string s)
    {
        // FormD splits accented letters into base plus marks, which the loop then drops.
        var d = s.Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(d.Length);
        foreach (var ch in d)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)
                 != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(ch));
        // Folds the Arabic forms of yeh, kaf and heh to their Urdu forms and turns & and em dash
        // into spaces so typed text matches labels.
        return sb.ToString().Replace('ي', 'ی').Replace('ى', 'ی')
                            .Replace('ك', 'ک').Replace('ه', 'ہ')
                            .Replace('&', ' ').Replace('—', ' ');
    }
}
