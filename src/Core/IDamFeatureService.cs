/*
 * Contract to list the activatable features and save one. DamFeaturesController uses both for the
 * admin screen.
 */
using System.Collections.Generic;

namespace EPiServer.Cms.DamIntegration.UI.Core;

internal interface IDamFeatureService
{
    Task<IEnumerable<DamActivateFeature>> ListAsync(CancellationToken cancellationToken);
        
    Task SaveAsync(DamActivateFeature feature, CancellationToken cancellationToken);
}
