/*
 * Menu arrangement: ordered groups of item keys, plus hidden items, favourites and per-key
 * collapsed flags, with Clone producing an independent deep copy.
 */
namespace DraraRix.Client;

public sealed class MenuLayout
{
    public MenuLayout Clone() => new()
    {
        V = V,
        Groups = Groups.Select(g => new MenuLayoutGroup
        {
            Key = g.Key, Items = g.Items.ToList(),
        }).ToList(),
        Hidden = Hidden.ToList(),
        Favourites = Favourites.ToList(),
        Collapsed = new Dictionary<string, bool>(Collapsed),
    };

    public int V { get; set; } = 1;
    public List<MenuLayoutGroup> Groups { get; set; } = [];
    public List<string> Hidden { get; set; } = [];
    public List<string> Favourites { get; set; } = [];
    public Dictionary<string, bool> Collapsed { get; set; } = [];
}

public sealed class MenuLayoutGroup
{
    public string Key { get; set; } = "";
    public List<string> Items { get; set; } = [];
}
