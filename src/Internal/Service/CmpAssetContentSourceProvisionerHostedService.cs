/*
 * On host start, removes the old content source only when at least one DAM feature is activated
 * and the availability checker reports the DAM source as indexed. Otherwise it returns without
 * changing anything. The checks run in order, so availability is never queried while no feature is
 * active. Stopping does nothing.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EPiServer.Cms.DamIntegration.UI.Core;
using EPiServer.ContentSources;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace EPiServer.Cms.DamIntegration.UI.Internal.Service;

/// <summary>
/// Removes the "Files" (cmp_asset) content source when a DAM feature is activated and DAM is available.
/// </summary>
internal sealed class CmpAssetContentSourceProvisionerHostedService : IHostedService
{
    private readonly CmpAssetContentSourceProvisioner _cmpAssetContentSourceProvisioner;
    private readonly IDamFeatureService _damFeatureService;
    private readonly IDamAvailabilityChecker _damAvailabilityChecker;

    public CmpAssetContentSourceProvisionerHostedService(CmpAssetContentSourceProvisioner cmpAssetContentSourceProvisioner, IDamFeatureService damFeatureService, IDamAvailabilityChecker damAvailabilityChecker)
    {
        _cmpAssetContentSourceProvisioner = cmpAssetContentSourceProvisioner;
        _damFeatureService = damFeatureService;
        _damAvailabilityChecker = damAvailabilityChecker;
    }

    /// <summary>
    /// The host awaits this during startup, so the feature query, the availability check and any
    /// content type saves all finish before startup continues.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        var features = await _damFeatureService.ListAsync(cancellationToken);
        // An empty feature list also returns here, because Any is false.
        if(!features.Any(f => f.IsActivated))
        {
            return;
        }

        // Only remove the "Files" content source once the CMP source is available.
        var isCmpSourceIndexed = await _damAvailabilityChecker.IsDamAvailableAsync(cancellationToken);
        if (!isCmpSourceIndexed)
        {
            return;
        }        

        await _cmpAssetContentSourceProvisioner.RemoveContentSourceAsync(cancellationToken);
    }

    /// <summary>
    /// There is no background work to stop, so this completes at once.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
