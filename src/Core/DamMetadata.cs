/*
 * Wraps a list of tracking entries; the list stays null when none is passed.
 */
using System.Collections.Generic;

namespace EPiServer.Cms.DamIntegration.UI.Core;

internal class DamMetadata
{
    public IList<TrackingData> Trackings { get; set; }

    public DamMetadata(IList<TrackingData> trackings = null)
    {
        Trackings = trackings;
    }
}
