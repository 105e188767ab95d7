namespace DraraRix.Core;

/// <summary>Small string templating for domain messages and notification
/// templates: ":key" placeholders, longest keys first so ":name_long"
/// never hits ":name". No reports, no localisation engine -- those belong
/// at the edge with their languages resolved.</summary>
public static class Text
{
    public static string Fill(string template, IReadOnlyDictionary<string, string> values)
    {
        var s = template;
        // Longest keys go first so ":name_long" is not consumed as ":name" + "_long". Text brought
        // in by a value can still be replaced by a later, shorter key.
        foreach (var (key, value) in values.OrderByDescending(p => p.Key.Length))
            s = s.Replace(":" + key, value, StringComparison.Ordinal);
        return s;
    }
}
