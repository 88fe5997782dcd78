/*
 * Reports and enables DAM asset features by asking the content source repository about each asset
 * type. Listing checks image, video and raw file in that fixed order, awaiting one existence check
 * after another, and marks a feature activated when its content source exists. Saving can only
 * create a missing content source.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EPiServer.Cms.DamIntegration.UI.Internal.Service;

namespace EPiServer.Cms.DamIntegration.UI.Core;

class DamFeatureService : IDamFeatureService
{
    private IDamContentSourceRepository _damContentSourceRepository;

    public DamFeatureService(IDamContentSourceRepository damContentSourceRepository)
    {
        _damContentSourceRepository = damContentSourceRepository;
    }

    public async Task<IEnumerable<DamActivateFeature>> ListAsync(CancellationToken cancellationToken)
    {
        var activateFeatures = new List<DamActivateFeature>();
        activateFeatures.Add(new DamImageAssetFeature(await _damContentSourceRepository.ExistsAsync(DamAssetType.Image, cancellationToken)));
        activateFeatures.Add(new DamVideoAssetFeature(await _damContentSourceRepository.ExistsAsync(DamAssetType.Video, cancellationToken)));
        activateFeatures.Add(new DamRawFileAssetFeature(await _damContentSourceRepository.ExistsAsync(DamAssetType.RawFile, cancellationToken)));
        return activateFeatures;
    }

    public async Task SaveAsync(DamActivateFeature feature, CancellationToken cancellationToken)
    {
        // Both conditions must hold, so an activated feature whose source already exists, or any
        // feature that is not activated, leads to no create call.
        if (feature.IsActivated && await _damContentSourceRepository.ExistsAsync(feature.AssetType, cancellationToken) == false)
        {
            await _damContentSourceRepository.CreateAsync(feature.AssetType, cancellationToken);
        }
    }  
}
