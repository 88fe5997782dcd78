/*
 * Defines an immutable row linking a content language branch to DAM asset and tracking ids.
 */
using System;
using System.Collections.Concurrent;

namespace EPiServer.Cms.DamIntegration.UI.DataAccess
{
    internal sealed record TrackedRow(string ContentLink, int LanguageBranchId, Guid DamAssetId, Guid DamAssetTrackingId);
}
