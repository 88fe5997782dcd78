/*
 * Reports the DAM as available exactly when the CMP source checker says the CMP source is indexed,
 * passing the cancellation token straight through.
 */
namespace EPiServer.Cms.DamIntegration.UI.Internal.Service;

internal class DamAvailabilityChecker : IDamAvailabilityChecker
{
    private readonly ICmpSourceChecker cmpSourceChecker;

    public DamAvailabilityChecker(ICmpSourceChecker cmpSourceChecker)
    {
        this.cmpSourceChecker = cmpSourceChecker;
    }

    public Task<bool> IsDamAvailableAsync(CancellationToken cancellationToken = default)
    {
        return cmpSourceChecker.IsCmpSourceIndexedAsync(cancellationToken);
    }
}
