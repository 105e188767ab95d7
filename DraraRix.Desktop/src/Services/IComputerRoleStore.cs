/*
 * Declares one synchronous Read that returns the machine's ComputerRoleInfo.
 */
namespace DraraRix.Desktop.Services;

public interface IComputerRoleStore
{
    ComputerRoleInfo Read();
}
