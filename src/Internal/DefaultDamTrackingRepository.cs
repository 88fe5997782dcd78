/*
 * Works out how stored asset tracking rows differ from the asset links that content holds now, and
 * passes single track and untrack calls straight to the tracking database. Soft links are read
 * page by page for every configured provider. Each link is resolved to an asset GUID and an owner
 * language branch ID, giving a (content link, language branch, asset) key. The same keys are built
 * from the tracked rows, and the two sets are compared both ways to find new and obsolete
 * trackings.
 */
using EPiServer.Cms.DamIntegration.UI.DataAccess;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Web;

namespace EPiServer.Cms.DamIntegration.UI.Internal
{
    internal class DefaultDamTrackingRepository : IDamTrackingRepository
    {
        private readonly IDamTrackingDatabase damTrackingDatabase;
        private readonly IContentSoftLinkRepository contentSoftLinkRepository;
        private readonly IPermanentLinkMapper permanentLinkMapper;
        private readonly ILanguageBranchRepository languageBranchRepository;
        private readonly IDamTrackingProviders damTrackingProviders;

        /// <summary>
        /// Number of soft links asked for in each Load call; a page shorter than this ends paging
        /// for the provider.
        /// </summary>
        private const int ReferencePageSize = 1000;

        public DefaultDamTrackingRepository(IDamTrackingDatabase damTrackingDatabase, IContentSoftLinkRepository contentSoftLinkRepository, IPermanentLinkMapper permanentLinkMapper, ILanguageBranchRepository languageBranchRepository, IDamTrackingProviders damTrackingProviders)
        {
            this.damTrackingDatabase = damTrackingDatabase;
            this.contentSoftLinkRepository = contentSoftLinkRepository;
            this.permanentLinkMapper = permanentLinkMapper;
            this.languageBranchRepository = languageBranchRepository;
            this.damTrackingProviders = damTrackingProviders;
        }

        /// <summary>
        /// One resolved reference: the owning content, its language branch ID, and the GUID the
        /// referenced link maps to.
        /// </summary>
        private sealed record ReferenceRow(ContentReference OwnerContentLink, int OwnerLanguageBranchId, Guid ReferencedContentGuid);

        /// <summary>
        /// Iterator: nothing is loaded until the caller enumerates, so paging, cancellation checks
        /// and lookups all run inside the caller's foreach.
        /// </summary>
        private IEnumerable<ReferenceRow> LoadReferences(IEnumerable<string> providerNames, CancellationToken cancellationToken)
        {
            // Caches branch IDs by language name for all providers in this enumeration, ignoring
            // case. Failed lookups are not cached, so they are retried for each later link.
            var languageBranchIdByCode = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (var providerName in providerNames)
            {
                var startIndex = 1;

                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // totalCount is passed by ref because the Load signature needs it, but the
                    // value it gets back is never read.
                    int? totalCount = null;
                    DateTime? modifiedSince = null;
                    var page = contentSoftLinkRepository
                        .Load(providerName, ref totalCount, modifiedSince, startIndex, ReferencePageSize, false)
                        .ToList();

                    foreach (var link in page)
                    {
                        // A link with no owner language or no referenced content cannot form a
                        // key, so it is skipped.
                        if (link.OwnerLanguage is null || ContentReference.IsNullOrEmpty(link.ReferencedContentLink))
                        {
                            continue;
                        }

                        // Turns the referenced link into its permanent GUID; a link the mapper
                        // cannot find is dropped.
                        var permanentLink = permanentLinkMapper.Find(link.ReferencedContentLink);
                        if (permanentLink is null)
                        {
                            continue;
                        }

                        if (!languageBranchIdByCode.TryGetValue(link.OwnerLanguage.Name, out var ownerLanguageBranchId))
                        {
                            var branch = languageBranchRepository.Load(link.OwnerLanguage);
                            if (branch is null)
                            {
                                continue;
                            }

                            ownerLanguageBranchId = branch.ID;
                            languageBranchIdByCode[link.OwnerLanguage.Name] = ownerLanguageBranchId;
                        }

                        yield return new ReferenceRow(link.OwnerContentLink, ownerLanguageBranchId, permanentLink.Guid);
                    }

                    // A short page means the provider has no more links. With exactly 2000 links,
                    // two full pages of 1000 are followed by one empty page before the loop stops;
                    // startIndex then moves on by one for each page.
                    if (page.Count < ReferencePageSize)
                    {
                        break;
                    }

                    startIndex++;
                }
            }
        }

        public async Task<DamTrackingDiff> GetTrackingDiffAsync(CancellationToken cancellationToken)
        {
            // Keys from current content; duplicates across providers or pages collapse into one
            // key. The content link is compared in its string form, so it must match the stored
            // ContentLink text exactly.
            var referenceKeys = new HashSet<(string ContentLink, int LanguageBranchId, Guid DamAssetId)>();
            foreach (var reference in LoadReferences(damTrackingProviders.Providers, cancellationToken))
            {
                referenceKeys.Add((reference.OwnerContentLink.ToString(), reference.OwnerLanguageBranchId, reference.ReferencedContentGuid));
            }

            var tracked = await damTrackingDatabase.GetTrackedRowsAsync(cancellationToken);

            var trackedKeys = new HashSet<(string ContentLink, int LanguageBranchId, Guid DamAssetId)>();
            var removedMap = new Dictionary<Guid, List<Guid>>();
            // A tracked row whose key is missing from content is obsolete. Every such row's
            // tracking ID is kept, so two stale rows with the same key are both removed, grouped
            // under their asset GUID.
            foreach (var item in tracked)
            {
                trackedKeys.Add((item.ContentLink, item.LanguageBranchId, item.DamAssetId));

                if (!referenceKeys.Contains((item.ContentLink, item.LanguageBranchId, item.DamAssetId)))
                {
                    if (!removedMap.TryGetValue(item.DamAssetId, out var removedTrackingIds))
                    {
                        removedTrackingIds = new List<Guid>();
                        removedMap[item.DamAssetId] = removedTrackingIds;
                    }

                    removedTrackingIds.Add(item.DamAssetTrackingId);
                }
            }

            var newMap = new Dictionary<(string ContentLink, int LanguageBranchId), HashSet<Guid>>();
            // Example: a page in one language refers to assets A and B, and only A is tracked, so
            // B lands here. A tracked row for C with no reference goes to removedMap instead.
            foreach (var reference in referenceKeys)
            {
                if (!trackedKeys.Contains(reference))
                {
                    var key = (reference.ContentLink, reference.LanguageBranchId);
                    if (!newMap.TryGetValue(key, out var damAssetIds))
                    {
                        damAssetIds = new HashSet<Guid>();
                        newMap[key] = damAssetIds;
                    }

                    damAssetIds.Add(reference.DamAssetId);
                }
            }

            // Each group becomes one new item; the string key is parsed back into a
            // ContentReference.
            var newItems = newMap
                .Select(entry => new DamTrackingNewItem
                {
                    ContentLink = ContentReference.Parse(entry.Key.ContentLink),
                    LanguageBranchId = entry.Key.LanguageBranchId,
                    DamAssetIDs = [.. entry.Value]
                })
                .ToList();

            var removedItems = removedMap
                .Select(entry => new DamTrackingRemovedItem
                {
                    DamAssetId = entry.Key,
                    DamAssetTrackingIDs = entry.Value
                })
                .ToList();

            return new DamTrackingDiff(newItems, removedItems);
        }

        /// <summary>
        /// Direct pass-through to the database; this class never applies the diff itself.
        /// </summary>
        public Task UntrackAssetAsync(Guid damAssetTrackingId, CancellationToken cancellationToken)
        {
            return damTrackingDatabase.UntrackAssetAsync(damAssetTrackingId, cancellationToken);
        }

        public Task TrackAssetAsync(ContentReference contentLink, int languageBranchId, Guid damAssetId, Guid damAssetTrackingId, CancellationToken cancellationToken)
        {
            return damTrackingDatabase.TrackAssetAsync(contentLink, languageBranchId, damAssetId, damAssetTrackingId, cancellationToken);
        }
    }
}
