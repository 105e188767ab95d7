namespace DraraRix.Update.Roles;

public enum ComputerRole
{
    /// <summary>
    /// Default value, so an unset role reads as Unassigned.
    /// </summary>
    Unassigned,
    CampusHost,
    SinglePc,
    Workstation,
}

public enum RoleSource
{
    Stored,
    Detected,
    Parameter,
    /// <summary>
    /// Last member means no source determined the role.
    /// </summary>
    None,
}
