namespace EPiServer.Cms.DamIntegration.UI.Internal.Service;

/// <summary>
/// Checks availability of DAM
/// </summary>
internal interface IDamAvailabilityChecker
{
    /// <summary>
    /// Checks if DAM has been configured in the CMS
    /// </summary>
    /// <returns>True or false depending whether DAM has been configured or not</returns>
    Task<bool> IsDamAvailableAsync(CancellationToken cancellationToken = default);
}
