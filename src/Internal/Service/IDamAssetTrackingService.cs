/*
 * Contract to list asset links that are candidates for syncing, optionally only those later than a
 * given time, and to sync one link into update and delete lists.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using EPiServer.Cms.DamIntegration.UI.Core;
using EPiServer.DataAbstraction;

namespace EPiServer.Cms.DamIntegration.UI.Internal.Service;

internal interface IDamAssetTrackingService
{
    Task<(IList<TrackingData> Updates, IList<TrackingData> Deletes)> Sync(SoftLink assetLink);
    
    IList<SoftLink> GetSyncCandidates(DateTime? laterThan);
}
