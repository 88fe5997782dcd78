/*
 * Supplies a HIPAA check that reports non-compliance on every call, returning an already completed
 * task and ignoring the cancellation token.
 */
using EPiServer.Cms.DamIntegration.UI.Service;

namespace EPiServer.Cms.DamIntegration.UI.Internal.Service;
/// <summary>
/// Default implementation of <see cref="IHipaaChecker"/> that always returns false,
/// indicating that HIPAA compliance is not supported in this version.
/// </summary>
internal class DefaultHipaaChecker : IHipaaChecker
{
    public Task<bool> IsHipaaCompliantAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult(false);
    }
}
