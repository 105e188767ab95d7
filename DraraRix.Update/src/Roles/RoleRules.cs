namespace DraraRix.Update.Roles;

/// <summary>
/// Whether the box's new value may be kept, as a rule apart from the dialog.
/// What can be said about a role is laid out on <see cref="ComputerRoles" />;
/// this is what the owner is allowed to do about it.
/// </summary>
/// <param name="Allowed">Whether it may be kept at all.</param>
/// <param name="Provisions">
/// Whether the save has to start building the computer for the new role.
/// </param>
/// <param name="RetiresHost">Whether the computer stops running the server.</param>
/// <param name="Refusal">The sentence to show instead of saving, when refused.</param>
/// <param name="Args">The values to put into the refusal's placeholders.</param>
public sealed record RoleChange(
    bool Allowed,
    bool Provisions,
    bool RetiresHost,
    string? Refusal = null,
    IReadOnlyDictionary<string, string>? Args = null)
{
    /// <summary>
    /// Duplicate keys throw from ToDictionary, so each placeholder name may be passed once; with no
    /// arguments the dictionary is empty, not null.
    /// </summary>
    public static RoleChange Refused(string sentence, params (string Key, string Value)[] args)
        => new(false, false, false, sentence, args.ToDictionary(a => a.Key, a => a.Value));
}

/// <summary>The rules for keeping the role box's value.</summary>
public static class RoleRules
{
    /// <summary>
    /// Whether the role may change from <paramref name="from" /> to <paramref name="to" />.
    /// </summary>
    /// <param name="holdsSchool">
    /// Whether this computer still holds a school; null when that could not be checked.
    /// </param>
    /// <param name="school">The school's name, to put in the sentence.</param>
    public static RoleChange Check(
        ComputerRole from, ComputerRole to, bool? holdsSchool, string? school = null)
    {
        // None is never a valid target, whatever the current role.
        if (to == ComputerRole.None)
        {
            return RoleChange.Refused("Choose how this computer is used.");
        }

        // Picking the same role again is refused, except that None to None falls
        // through; the first check has already refused that target.
        if (from == to && from != ComputerRole.None)
        {
            return RoleChange.Refused("This computer is already set up this way.");
        }

        // A role that runs the server has to be built by the save.
        if (ComputerRoles.RunsServer(to))
        {
            // Checked before the source role, so moving between two server roles provisions again
            // and never retires the host.
            return new RoleChange(true, true, false);
        }

        // From here the target runs no server, so a source without a server needs neither building
        // nor retiring.
        if (!ComputerRoles.RunsServer(from))
        {
            return new RoleChange(true, false, false);
        }

        // Taking away a role that runs the server is refused while the school's
        // database is still here, or when that could not be checked.
        RoleChange change = holdsSchool switch
        {
            true => RoleChange.Refused("This computer holds the school’s database (:school). A counter computer keeps no database, so it cannot become one while the school is here. Move the school to the new main computer first (Settings → Backups: back up here, restore there), or call Fenrelia support.",
                ("school", string.IsNullOrWhiteSpace(school) ? "your school" : school)),
            false => new RoleChange(true, false, true),
            null => RoleChange.Refused("DraraRix could not check whether this computer still holds a school, so it stays the main computer. Restart this computer and try again."),
        };
        // Only the false case retires the host; an unknown answer is treated like a held school,
        // so a failed check never removes the server.
        return change;
    }
}
