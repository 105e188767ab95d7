using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;

namespace DraraRix.Desktop.Support
{
    /// <summary>Paging state for a server-paged list: the request half
    /// (<see cref="Page"/>, <see cref="PerPage"/>, cursors), the response half
    /// (<see cref="Total"/>, <see cref="Pages"/>, <see cref="Estimated"/>,
    /// <see cref="Shown"/>) and the numbered button run in <see cref="Slots"/>.
    ///
    /// Two modes, picked from the response: exact totals use pages and
    /// page-number jumps; estimated totals offer the next page while a full
    /// page came back and show the total with a '+' suffix.
    ///
    /// After filter or sort changes call <see cref="ResetAsync"/> (back to page 1).</summary>
    public sealed partial class ListPager : ObservableObject
    {
        /// <summary>Default rows per page.</summary>
        public const int DefaultPerPage = 20;
        private readonly System.Func<System.Threading.CancellationToken, Task> _load;
        private System.Threading.CancellationTokenSource? _cts;
        // cursors of the shown page; After = page after this one, Before = page before
        private string? _firstCursor, _lastCursor;
        [ObservableProperty] private int _total;
        /// <summary>Whether <see cref="Total"/> is an estimate; then a '+' suffix
        /// is shown and the next page is offered while a full page came back.</summary>
        [ObservableProperty] private bool _estimated;
        /// <summary>Number of rows on the shown page.</summary>
        [ObservableProperty] private int _shown;
        /// <summary>True while the current load runs.</summary>
        [ObservableProperty] private bool _busy;
        /// <summary>The requested page (1-based).</summary>
        [ObservableProperty] private int _page = 1;
        /// <summary>Rows per page.</summary>
        [ObservableProperty] private int _perPage = DefaultPerPage;
        /// <summary>Number of pages reported by the server.</summary>
        [ObservableProperty] private int _pages = 1;

        /// <summary>The numbered buttons of the bar; null marks a gap.</summary>
        public IReadOnlyList<PagerSlot> Slots { get; private set; } = System.Array.Empty<PagerSlot>();

        public ListPager(System.Func<System.Threading.CancellationToken, Task> load)
        {
            _load = load;
        }

        /// <summary>Cursors of the page being fetched (null = offset paging).</summary>
        public string? After { get; private set; }
        public string? Before { get; private set; }
        /// <summary>Request parameters for the current page.</summary>
        public PageQuery Query => new(Page, PerPage, After, Before);

        public bool HasPrevious => Page > 1;
        /// <summary>Estimated totals: while a full page came back; exact totals:
        /// up to Pages.</summary>
        public bool HasNext => Estimated ? Shown >= PerPage : Page < Pages;
        /// <summary>Jump to the last page: exact totals only.</summary>
        public bool HasLast => !Estimated && Page < Pages;
        /// <summary>Whether the pager bar is needed.</summary>
        public bool Paged => Pages > 1 || HasNext;
        /// <summary>1-based row range of the shown page (0 when empty).</summary>
        public int From => Shown == 0 ? 0 : (Page - 1) * PerPage + 1;
        public int To => Shown == 0 ? 0 : (Page - 1) * PerPage + Shown;
        public string ShowingText => Shown == 0 ? "" : L.T("Showing :from–:to of :total",
                ("from", From.ToString("#,0", CultureInfo.InvariantCulture)),
                ("to", To.ToString("#,0", CultureInfo.InvariantCulture)),
                ("total", Total.ToString("#,0", CultureInfo.InvariantCulture) + (Estimated ? "+" : "")));

        /// <summary>Takes the page info of a response and the number of rows shown.</summary>
        public void Apply(IPageInfo info, int shown)
        {
            Page = System.Math.Max(1, info.Page);
            // A missing or zero page size falls back to the default, so From, To and the page math
            // never divide or multiply by zero.
            PerPage = info.PerPage > 0 ? info.PerPage : DefaultPerPage;
            Total = info.Total;
            Pages = System.Math.Max(1, info.Pages);
            Estimated = info.TotalEstimated;
            Shown = shown;
            _firstCursor = info.FirstCursor;
            _lastCursor = info.LastCursor;
            // Cursors apply to one request only and are cleared once its response is taken, so a
            // later Reload of the same page uses offsets.
            After = Before = null;
            Refresh();
        }
        /// <summary>Offset-only path without server page info.</summary>
        public void Apply(int total, int page, int shown)
        {
            // Pages is rounded up and is never below 1. For example, 45 rows at 20 per page give 3
            // pages, and 0 rows give 1.
            var pages = System.Math.Max(1, (int)System.Math.Ceiling(total / (double)PerPage));
            // The requested page is clamped into range, so a shrinking total never leaves Page
            // past the end.
            Apply(new PageInfo(total, System.Math.Clamp(page, 1, pages), PerPage, pages), shown);
        }

        /// <summary>Back to page 1 and reload.</summary>
        public Task ResetAsync()
        {
            // Cursors are cleared because filter or sort changes make them stale for the new
            // result set.
            Page = 1;
            After = Before = null;
            return ReloadAsync();
        }
        /// <summary>Runs the load; a previous in-flight load is cancelled and its
        /// OperationCanceledException swallowed.</summary>
        public async Task ReloadAsync()
        {
            // The previous load is cancelled before its source is replaced, so its token reports
            // superseded through Current.
            _cts?.Cancel();
            var cts = _cts = new System.Threading.CancellationTokenSource();
            Busy = true;
            try
            {
                await _load(cts.Token);
            }
            catch (System.OperationCanceledException) when (cts.IsCancellationRequested)
            {
                // superseded by a newer jump
            }
            finally
            {
                // only the current load clears Busy: a superseded load finishes
                // after its own success/cancel path and must not stop the new one
                if (ReferenceEquals(_cts, cts))
                {
                    Busy = false;
                }
            }
        }
        /// <summary>Whether a load with this token is still current (not superseded).</summary>
        public static bool Current(System.Threading.CancellationToken ct) => !ct.IsCancellationRequested;

        [RelayCommand]
        private Task GoAsync(int page)
        {
            // With estimated totals there is no upper bound, because Pages is not trusted.
            page = System.Math.Clamp(page, 1, Estimated ? int.MaxValue : Pages);
            // A jump to the shown page does not reload; this also covers clamped requests that
            // land on the current page.
            if (page == Page)
            {
                return Task.CompletedTask;
            }
            // keyset step to an adjacent page; other jumps use offsets
            After = page == Page + 1 ? _lastCursor : null;
            Before = page == Page - 1 ? _firstCursor : null;
            Page = page;
            return ReloadAsync();
        }
        [RelayCommand]
        private Task FirstAsync() => GoAsync(1);
        [RelayCommand]
        private Task PreviousAsync() => !HasPrevious ? Task.CompletedTask : GoAsync(Page - 1);
        [RelayCommand]
        private Task NextAsync() => !HasNext ? Task.CompletedTask : GoAsync(Page + 1);
        /// <summary>'last page'-jump: exact totals only, HasLast guards it</summary>
        [RelayCommand]
        private Task LastAsync() => !HasLast ? Task.CompletedTask : GoAsync(Pages);

        /// <summary>PageDown/PageUp step a page, Ctrl+Home/Ctrl+End jump to the
        /// first/last page; returns true when the key was handled.</summary>
        public bool HandleKey(System.Windows.Input.Key key, System.Windows.Input.ModifierKeys modifiers)
        {
            switch (key)
            {
                // Each key is claimed only when its move is possible; otherwise false lets the
                // list handle the key itself.
                case System.Windows.Input.Key.PageDown when modifiers == System.Windows.Input.ModifierKeys.None && HasNext:
                    _ = NextAsync();
                    return true;
                case System.Windows.Input.Key.PageUp when modifiers == System.Windows.Input.ModifierKeys.None && HasPrevious:
                    _ = PreviousAsync();
                    return true;
                // Ctrl+Home is guarded by HasPrevious, so on page 1 the key passes through.
                case System.Windows.Input.Key.Home when modifiers == System.Windows.Input.ModifierKeys.Control && HasPrevious:
                    _ = FirstAsync();
                    return true;
                case System.Windows.Input.Key.End when modifiers == System.Windows.Input.ModifierKeys.Control && HasLast:
                    _ = LastAsync();
                    return true;
            }
            return false;
        }

        /// <summary>Page numbers to show around the current page, with the first
        /// and last page; null marks a gap.</summary>
        public static IReadOnlyList<int?> Window(int page, int pages, int around = 1)
        {
            // Zero or negative page counts and out-of-range pages are coerced first, so the result
            // always holds at least page 1.
            pages = System.Math.Max(1, pages);
            page = System.Math.Clamp(page, 1, pages);
            var show = new SortedSet<int> { 1, pages };
            for (int i = page - around; i <= page + around; i++)
            {
                if (i >= 1 && i <= pages)
                {
                    show.Add(i);
                }
            }
            // Near the start a fixed run of around*2+3 pages is shown, so the bar keeps the same
            // width. For example, page 2 of 10 gives 1, 2, 3, 4, 5, null, 10.
            if (page <= around + 2)
            {
                for (int i = 1; i <= System.Math.Min(pages, around * 2 + 3); i++)
                {
                    show.Add(i);
                }
            }
            // Near the end there is a mirrored run of the same length. For example, page 9 of 10
            // gives 1, null, 6, 7, 8, 9, 10.
            if (page >= pages - around - 1)
            {
                for (int i = System.Math.Max(1, pages - around * 2 - 2); i <= pages; i++)
                {
                    show.Add(i);
                }
            }
            var slots = new List<int?>();
            int prev = 0;
            foreach (var i in show)
            {
                // A gap of exactly one page is filled with that page number rather than a null,
                // since a "…" would take the same space. For example, page 5 of 10 with around 1
                // collects {1, 4, 5, 6, 10} and yields 1, null, 4, 5, 6, null, 10.
                if (i - prev == 2)
                {
                    slots.Add(prev + 1);
                }
                else if (i - prev > 2)
                {
                    slots.Add(null);
                }
                slots.Add(i);
                prev = i;
            }
            return slots;
        }
        /// <summary>Rebuilds the button slots and raises change notifications for
        /// the derived properties.</summary>
        private void Refresh()
        {
            // Estimated totals have no known last page, so the window treats the next page as the
            // last one when a next page is offered.
            var slots = Estimated
                ? Window(Page, HasNext ? Page + 1 : Page).ToList()
                : Window(Page, Pages).ToList();
            if (Estimated && HasNext)
            {
                slots.Add(null); // unknown last page: trailing "…" before "›"
            }
            Slots = slots.Select(n => new PagerSlot(n, n == Page)).ToList();
            // These properties are computed from the generated ones and raise no notifications of
            // their own, so Apply must end here for the bindings to update.
            foreach (var p in new[] { nameof(Slots), nameof(HasPrevious), nameof(HasNext), nameof(HasLast),
                nameof(Paged), nameof(From), nameof(To), nameof(ShowingText) })
            {
                OnPropertyChanged(p);
            }
        }

        /// <summary>
        /// The offset-only path never has estimates or cursors.
        /// </summary>
        private sealed record PageInfo(int Total, int Page, int PerPage, int Pages) : IPageInfo
        {
            public bool TotalEstimated => false;
            public string? FirstCursor => null;
            public string? LastCursor => null;
        }
    }

    /// <summary>Sidebar / menu entry: id, optional key, label, optional icon and
    /// permission, keyboard shortcut, group and page type.</summary>
    public sealed record MenuEntry(string Id, string? Key, string Label, string? Icon, string? Permission,
        string? Kbd = null, string? Group = null, System.Type? Page = null);
}
