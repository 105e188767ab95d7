/*
 * Builds briefing alerts from a template and named values; Counted picks singular or plural
 * wording by count.
 */
using DraraRix.Core.Access;
using DraraRix.Core.Data;

namespace DraraRix.Core.Reports;

public sealed partial class OwnerBriefing
{
    private static Alert A(string tone, string icon, string route, Guid? routeId,
        string detail, string template, params (string Key, object Value)[] args)
    {
        // Integers get invariant thousands separators (1234 becomes "1,234"); a repeated key makes
        // ToDictionary throw.
        var named = args.ToDictionary(x => x.Key, x => x.Value is int i ? i.ToString("#,0", En) : Convert.ToString(x.Value, En) ?? "");
        return new Alert(tone, icon, Text.Fill(template, named), detail, route, routeId, template, named);
    }

    /// <summary>
    /// Only n == 1 takes the singular; 0 and 2 both take `many`.
    /// </summary>
    private static Alert Counted(string tone, string icon, string route, int n,
        string one, string many, string detail)
        => A(tone, icon, route, null, detail, n == 1 ? one : many, ("n", n));
}
