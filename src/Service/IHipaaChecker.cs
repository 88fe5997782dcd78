using System.Threading;
using System.Threading.Tasks;

namespace EPiServer.Cms.DamIntegration.UI.Service;

/// <summary>
/// Provides functionality to determine if the current configuration is HIPAA compliant.
/// </summary>
public interface IHipaaChecker
{
    /// <summary>
    /// Checks if the current DAM configuration complies with HIPAA requirements.
    /// </summary>
    /// <param name="cancellationToken">Token to cancel the async operation</param>
    /// <returns>True if HIPAA compliant, otherwise false</returns>
    Task<bool> IsHipaaCompliantAsync(CancellationToken cancellationToken = default);
}
