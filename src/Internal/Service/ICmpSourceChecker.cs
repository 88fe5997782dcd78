namespace EPiServer.Cms.DamIntegration.UI.Internal.Service;

/// <summary>
/// Checks DAM for CMP source for content and renditions
/// </summary>
internal interface ICmpSourceChecker
{
    /// <summary>
    /// Checks if a CMP source has been indexed for content and rendition.
    /// </summary>
    Task<bool> IsCmpSourceIndexedAsync(CancellationToken cancellationToken = default);
}
