/*
 * Declares an async run that turns a ProvisionRequest into a ProvisionOutcome, with nullable
 * progress, optional cancellation and a log directory.
 */
using DraraRix.Update.Roles;

namespace DraraRix.Desktop.Services;

public interface IRoleProvisioner
{
    string LogDir { get; }

    Task<ProvisionOutcome> RunAsync(
        ProvisionRequest request,
        IProgress<ProvisionStatus>? progress,
        CancellationToken ct = default);
}
