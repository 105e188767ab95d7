namespace DraraRix.Update.Roles;

public enum ComputerRole
{
    /// <summary>
    /// Default value, so an unset role reads as None.
    /// </summary>
    None,
    Host,
    Single,
    Counter,
    Client,
    Tablet,
    Phone,
}

public enum RoleSource
{
    Manual,
    Detected,
    Setup,
    /// <summary>
    /// Last member means no source determined the role.
    /// </summary>
    None,
}
