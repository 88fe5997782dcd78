/*
 * Contract that asynchronously builds a list of client option sets.
 */
using EPiServer.Cms.DamIntegration.CmpClient;

namespace EPiServer.Cms.DamIntegration.UI.Core;

public interface ICmpOptionsFactory
{
    Task<IList<CmpClientOptions>> CreateAsync(CancellationToken cancellationToken = default);
}
