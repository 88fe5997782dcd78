namespace EPiServer.Cms.DamIntegration.UI.Internal;

/// <summary>
/// Handles updating local content from Dam.
/// </summary>
internal interface IDamTrackingService
{
    /// <summary>
    /// Updates a local content item with any new and/or updated dam asset.
    /// </summary>
    /// <returns>A <see cref="DamTrackingServiceResult"/> with info about the update that was performed.</returns>
    Task<DamTrackingServiceResult> RunAsync(Action<string> onStatusChanged, CancellationToken cancellationToken);
}
