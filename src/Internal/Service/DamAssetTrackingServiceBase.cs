/*
 * Keeps a digital asset service's record of an asset's page usages in step with the CMS.
 * GetReferences walks content references outward from an asset until it reaches pages and resolves
 * each page to a lowercased URL. GetTrackings reads the usages already stored for the soft link.
 * Sync compares the two, untracks stale usages through Remove, tracks new ones through Add and
 * persists the merged list with Save. GetSyncCandidates applies the same comparison to every soft
 * link under the configured content source keys and returns only those that differ.
 */
using EPiServer.Cms.DamIntegration.UI.Core;
using EPiServer.Cms.DamIntegration.UI.Service;
using EPiServer.Cms.Shell;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net;
using System.Net.Http;

namespace EPiServer.Cms.DamIntegration.UI.Internal.Service
{
    /// <summary>
    /// Save and GetMetadata are virtual defaults here: Save returns the soft link untouched and
    /// GetMetadata returns null, so GetTrackings yields an empty list unless a subclass overrides
    /// them.
    /// </summary>
    internal class DamAssetTrackingServiceBase : IDamAssetTrackingService
    {
        private readonly IDamAssetTracker _damAssetTracker;
        private readonly IContentRepository _contentRepository;
        private readonly UrlResolver _urlResolver;
        private readonly IContentSoftLinkRepository _softLinkRepository;
        private readonly IPermanentLinkMapper _permanentLinkMapper;
        /// <summary>
        /// Supplies ContentSourceKeys, whose values choose which soft links InternalList loads.
        /// </summary>
        private readonly IOptions<DamUIOptions> _damUIOptions;
        private readonly ILogger<DamAssetTrackingServiceBase> _logger;

        public DamAssetTrackingServiceBase(IDamAssetTracker damAssetTracker, IContentRepository contentRepository, UrlResolver urlResolver, IContentSoftLinkRepository softLinkRepository, IPermanentLinkMapper permanentLinkMapper, IOptions<DamUIOptions> damUIOptions, ILogger<DamAssetTrackingServiceBase> logger)
        {
            _damAssetTracker = damAssetTracker;
            _contentRepository = contentRepository;
            _urlResolver = urlResolver;
            _softLinkRepository = softLinkRepository;
            _permanentLinkMapper = permanentLinkMapper;
            _damUIOptions = damUIOptions;
            _logger = logger;
        }

        internal virtual Task<SoftLink> Save(SoftLink softLink, IList<TrackingData> trackingIds)
        {
            return Task.FromResult(softLink);
        }

        /// <summary>
        /// Builds the asset id from the permanent link GUID of the referenced content in "N"
        /// format, which is 32 hex digits with no hyphens. It returns an empty string when the soft
        /// link, its reference or the mapping is null, and callers treat that as a reason to stop.
        /// </summary>
        internal virtual string GetAssetId(SoftLink softLink)
        {
            return _permanentLinkMapper.Find(softLink?.ReferencedContentLink)?.Guid.ToString("N") ?? string.Empty;
        }

        internal virtual DamMetadata GetMetadata(SoftLink c)
        {
            return null;
        }

        internal virtual async Task<IList<TrackingData>> Add(SoftLink softLink, IList<(string Path, IContent entity)> refs)
        {
            // Returns null instead of an empty list, so Sync receives null when nothing needed
            // tracking.
            if (refs.Any() is false)
            {
                return null;
            }

            // Tracking reference response
            var trackedList = new List<TrackingData>();

            // Get content guid
            // This one can have a name, we want an identifier
            var assetId = GetAssetId(softLink);

            // Both early exits return null before any call to the tracker, so a soft link whose
            // asset cannot be mapped is never tracked.
            if (string.IsNullOrWhiteSpace(assetId))
            {
                _logger.EmptyAssetIdWarning(softLink?.Url ?? string.Empty, softLink?.OwnerContentLink ?? ContentReference.EmptyReference);
                return null;
            }

            // Each path is sent as both url and path. A null or id-less response, or an
            // HttpRequestException, skips only that path, and the loop goes on with the rest.
            foreach (var (path, entity) in refs)
            {
                try
                {
                    // Track reference
                    var actionResult = await _damAssetTracker.TrackAsync<Tracking>(assetId, new { url = path, path });

                    if (actionResult is null || string.IsNullOrWhiteSpace(actionResult.Id))
                    {
                        _logger.TrackingNullError(softLink.ReferencedContentLink);
                        continue;
                    }

                    // MediaReference - @Path is a unique reference
                    // ActionResult.Id - tracking reference id of asset, keep for tracking removal
                    trackedList.Add(new TrackingData(entity.ContentGuid.ToString(), path, actionResult.Id));
                }
                catch (InvalidOperationException ex) when (ex.Message.Contains("Turnstile tracking is enabled"))
                {
                    // Configuration error - do not continue with other tracking attempts
                    _logger.TrackingConfigurationError(softLink.ReferencedContentLink, ex.Message, ex);
                    // Rethrowing abandons the remaining paths and discards the list built so far,
                    // because this failure would hit every call.
                    throw;
                }
                catch (HttpRequestException ex)
                {
                    _logger.TrackingError(softLink.ReferencedContentLink, ex);
                }
            }

            return trackedList;
        }

        /// <summary>
        /// Returns only the trackings that are known to be gone from the service. A tracking whose
        /// untrack call fails with any status other than 404 is left out of the result, so Sync
        /// keeps it and it can be retried on a later run.
        /// </summary>
        internal virtual async Task<IList<TrackingData>> Remove(SoftLink softLink, IList<TrackingData> removedList)
        {
            if (removedList is null || removedList.Count < 1)
            {
                return null;
            }

            var removedTrackingIds = new List<TrackingData>();
            var assetId = GetAssetId(softLink);

            if (string.IsNullOrWhiteSpace(assetId))
            {
                _logger.EmptyAssetIdWarning(softLink?.Url ?? string.Empty, softLink?.OwnerContentLink ?? ContentReference.EmptyReference);
                return null;
            }

            foreach (var trackingData in removedList)
            {
                try
                {
                    await _damAssetTracker.UnTrackAsync<Tracking>(assetId, trackingData.TrackingId);
                    removedTrackingIds.Add(trackingData);
                }
                catch (HttpRequestException ex)
                {
                    // If not found, we are good.
                    if (ex.StatusCode.Equals(HttpStatusCode.NotFound))
                    {
                        // A 404 means the service no longer holds this tracking, so it is counted
                        // as removed just like a successful untrack.
                        removedTrackingIds.Add(trackingData);
                    }
                }
            }

            return removedTrackingIds;
        }

        /// <summary>
        /// A stored tracking is removed when its content GUID or its URI is missing from the
        /// current references. A reference is tracked when its GUID or its path is missing from the
        /// stored trackings. For example, if page A moved from /en/about/ to /en/about-us/, the old
        /// tracking is untracked and the new path is tracked. Either returned list can be null when
        /// there was nothing to do.
        /// </summary>
        public virtual async Task<(IList<TrackingData> RemovedList, IList<TrackingData> TrackedList)> Sync(SoftLink assetLink)
        {
            // Get current trackings
            var currentTrackings = GetTrackings(assetLink);

            // Get current references
            var refs = GetReferences(assetLink);

            // Remove trackings
            var removedList = await Remove(assetLink, currentTrackings
                .Where(x => refs.Any(y => y.Item2.ContentGuid.ToString().Equals(x.ContentUsageGuid, StringComparison.OrdinalIgnoreCase)) is false || refs.Any(y => y.Item1.Equals(x.ContentUri, StringComparison.OrdinalIgnoreCase)) is false)
                .ToList());

            // Add trackings
            var trackedList = await Add(assetLink, refs.Where(x => currentTrackings.Any(y => y.ContentUsageGuid.Equals(x.Item2.ContentGuid.ToString(), StringComparison.OrdinalIgnoreCase)) is false || currentTrackings.Any(y => x.Item1.Equals(y.ContentUri, StringComparison.OrdinalIgnoreCase)) is false)
                .ToList());

            // Save is called only when something was actually removed or added, so a run with no
            // changes writes nothing.
            var save = false;

            if (removedList is not null && removedList.Any())
            {
                // Filters by tracking ID, so only the exact entries that were removed are dropped;
                // another tracking of the same content, such as another language, is kept.
                currentTrackings = currentTrackings.Where(x => removedList.Any(y => y.TrackingId == x.TrackingId) is false).ToList();
                save = true;
            }

            if (trackedList is not null && trackedList.Any())
            {
                // Sets the capacity ahead of time so the old trackings and the newly tracked ones
                // fit without the list growing.
                var list = new List<TrackingData>(currentTrackings.Count + trackedList.Count);
                list.AddRange(currentTrackings);
                list.AddRange(trackedList);
                currentTrackings = list;

                save = true;
            }

            if (save)
            {
                await Save(assetLink, currentTrackings);
            }

            return (removedList, trackedList);
        }

        /// <summary>
        /// Results are concatenated in key order. Passing index 1 with rows set to int.MaxValue
        /// loads every matching soft link in one page, and a null laterThan applies no date filter.
        /// </summary>
        internal virtual IEnumerable<SoftLink> InternalList(DateTime? laterThan)
        {
            var options = _damUIOptions.Value;
            var keys = options.ContentSourceKeys;

            // Throws when no keys are configured at all. An empty key collection instead returns
            // an empty list.
            if (keys is null)
            {
                throw new InvalidOperationException("Content Source Keys is not set");
            }

            var sourcesResult = new List<SoftLink>();

            foreach (var key in keys.Select(x => x.Value))
            {
                int? total = default;
                var result = _softLinkRepository.Load(key, ref total, updatedAfter: laterThan, index: 1, rows: int.MaxValue, descending: false);
                sourcesResult.AddRange(result);
            }

            return sourcesResult;
        }

        /// <summary>
        /// Works as a read-only dry run of Sync's comparison. It calls no tracker and does no
        /// saving, and it returns only the links that Sync would change.
        /// </summary>
        public virtual IList<SoftLink> GetSyncCandidates(DateTime? laterThan)
        {
            var linksToSync = new List<SoftLink>();

            linksToSync.AddRange(InternalList(laterThan)
                .Where(x =>
                {
                    var trackings = GetTrackings(x);
                    var refs = GetReferences(x);

                    // If they are not matching in numbers we can save some time
                    if ((trackings.Any() ^ refs.Any()) is false &&

                        // Check IDs here since we should be finding the same amount of IDs
                        refs.Select(y => y.Item2.ContentGuid.ToString()).Except(trackings.Select(y => y.ContentUsageGuid)).Any() is false &&

                        // Check that the content is matching
                        trackings.Any(y => refs.Any(z => z.Item2.ContentGuid.ToString().Equals(y.ContentUsageGuid, StringComparison.OrdinalIgnoreCase)) is false) is false)
                    {
                        // Content is matching - check that the urls are matching, both ways
                        return refs.Select(y => y.Item1).Except(trackings.Select(y => y.ContentUri)).Any() ||
                            trackings.Select(y => y.ContentUri).Except(refs.Select(y => y.Item1)).Any();
                    }

                    // Reached when only one side is empty or the GUID sets differ; in these cases
                    // the link always needs a sync. When both sides are empty, the URL check above
                    // finds nothing and the link is skipped.
                    return true;
                }));

            return linksToSync;
        }

        /// <summary>
        /// Returns an empty list, never null, so callers can run LINQ on the result directly.
        /// </summary>
        public virtual IList<TrackingData> GetTrackings(SoftLink softLink)
        {
            return GetMetadata(softLink)?.Trackings ?? [];
        }

        /// <summary>
        /// Shared by all URL lookups. Turning off ValidateTemplate lets the resolver return a URL
        /// without checking that the content has a rendering template.
        /// </summary>
        private static readonly VirtualPathArguments DefaultVirtualPathArguments = new VirtualPathArguments { ValidateTemplate = false };

        /// <summary>
        /// Returns (lowercased URL, content) pairs for the pages that use the asset, each URL
        /// appearing once. It returns an empty list when the soft link has no usable reference or
        /// when the reference walk throws.
        /// </summary>
        internal virtual IList<(string, IContent)> GetReferences(SoftLink softLink)
        {
#pragma warning disable CS0618 // GetReferencesToContent deprecated in later versions but there are no replacement available
            if (softLink?.ReferencedContentLink == null ||
                ContentReference.IsNullOrEmpty(softLink.ReferencedContentLink))
            {
                _logger.EmptyContentReferenceWarning(softLink?.ReferencedContentLink ?? ContentReference.EmptyReference);

                return [];
            }

            var pages = new List<ReferenceInformation>();
            // The walk is breadth-first. A referrer that is a page is kept, and any other referrer
            // has its own referrers queued in turn.
            var queue = new Queue<ReferenceInformation>(_contentRepository.GetReferencesToContent(softLink.ReferencedContentLink, false));
            var results = new List<(string Path, IContent Entity)>();

            try
            {
                while (queue.Count > 0)
                {
                    var info = queue.Dequeue();

                    // This load is not in the inner try, so if it throws the outer catch ends the
                    // whole walk with no results.
                    if (_contentRepository.Get<IContent>(info.OwnerID, info.OwnerLanguage) is PageData)
                    {
                        pages.Add(info);
                    }
                    else
                    {
                        // Get all others - if a page content is being referenced
                        // It should be able to go into this statement

                        // Safer to catch due to old code
                        try
                        {
                            // Only ReferenceInformation entries are shown to be used here, so each
                            // referrer is read through the enumerator as it is produced.
                            using var references = _contentRepository.GetReferencesToContent(info.OwnerID, false).GetEnumerator();

                            while (references.MoveNext())
                            {
                                // Make sure to ignore duplicate content
                                var reference = references.Current;
                                // A referrer is skipped when its owner and language are already in
                                // pages. Because a non-page item is itself added to pages after
                                // its referrers are queued, reference cycles end.
                                if (pages.Any(y => y.OwnerID.Equals(reference.OwnerID) && y.OwnerLanguage.Equals(reference.OwnerLanguage)) is false)
                                {
                                    queue.Enqueue(reference);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Continue if failure to aquire new
                            _logger.GetReferencesToContentWarning(info.OwnerName, info.OwnerID, info.OwnerLanguage.Name, ex);
                            // Skipping here also keeps this non-page item out of pages.
                            continue;
                        }

                        // On failure the resulting reference will not be added
                        pages.Add(info);
                    }
                }

                // Get last versions otherwise each page version will have its own operation
                foreach (var reference in pages.GroupBy(x => new { x.OwnerID, x.OwnerLanguage })
                    .Select(g => g.FirstOrDefault())
                    .Where(x => x is not null))
                {
                    try
                    {
                        // Loads the content in the reference's language so that each language
                        // branch resolves to its own URL.
                        var content = _contentRepository.Get<IContent>(reference.OwnerID, reference.OwnerLanguage);

                        // Do not add deleted content, youre able to go back form the recycle bin
                        if (content.IsDeleted)
                        {
                            // Deleted content is left out rather than untracked for good, so if it
                            // is restored from the recycle bin a later sync picks it up again.
                            continue;
                        }

                        // An empty URL, for example from content that cannot be routed, causes the
                        // reference to be skipped below.
                        var contentUrl = _urlResolver.GetUrl(content.ContentLink, content.LanguageBranch(), DefaultVirtualPathArguments);

                        // If null - Do not track asset without content having a working reference
                        // Duplicates of the same page will not be added
                        if (string.IsNullOrWhiteSpace(contentUrl) || results.Any(x => x.Path.Equals(contentUrl, StringComparison.OrdinalIgnoreCase)))
                        {
                            continue;
                        }

                        // Paths are stored lowercased and compared without regard to case, so
                        // "/En/About/" and "/en/about/" count as one entry.
                        results.Add((contentUrl.ToLowerInvariant(), content));
                    }
                    catch (Exception ex)
                    {
                        // Continue if failure to aquire new
                        _logger.GetContentWarning(reference.OwnerName, reference.OwnerID, reference.OwnerLanguage.Name, ex);
                        continue;
                    }
                }

                return results;
            }
            catch (Exception ex)
            {
                // The only thing that can fail here is the walk, so results is still empty when
                // this is logged.
                _logger.GetReferenceError(softLink.ReferencedContentLink ?? ContentReference.EmptyReference, ex);
            }
#pragma warning restore CS0618 // GetReferencesToContent deprecated in later versions but there are no replacement available

            return results;
        }

        /// <summary>
        /// Shape of the tracker's response. Only Id is read, and it is kept as the TrackingId later
        /// used to untrack.
        /// </summary>
        internal record Tracking(string Id, string Message);
    }
}
