/*
 * Holds a named group of permission checks and a display heading for its name.
 */
using System.Collections.Generic;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

public sealed record PermissionGroupView(string Name, IReadOnlyList<PermissionCheck> Items)
{
    /// <summary>
    /// Computed on each read, so later changes to IsUrdu show up.
    /// </summary>
    public string Upper => L.Instance.IsUrdu ? Name : Name.ToUpperInvariant();
}
