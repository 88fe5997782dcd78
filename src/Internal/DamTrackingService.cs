/*
 * Reconciles asset-usage records between the remote asset service and the CMS. RunAsync reads one
 * diff from the tracking repository, untracks the removed pairs, then tracks the new ones,
 * checking the cancellation token between every step. Each remote call is mirrored in the local
 * repository only after it returns, and successes are counted in a DamTrackingServiceResult. A
 * nested ProgressReporter turns running counts into localized, throttled status strings for an
 * optional callback. Failures of a single asset are logged and skipped, so one bad item does not
 * end the run.
 */
using System.Globalization;
using System.Net;
using EPiServer.Cms.DamIntegration.UI.DataAccess;
using EPiServer.Cms.DamIntegration.UI.Service;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Localization;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Microsoft.Extensions.Logging;

namespace EPiServer.Cms.DamIntegration.UI.Internal
{
    /// <summary>
    /// Synchronizes DAM asset tracking between the CDS (remote DAM service) and CMS content references.
    /// Runs untracking for removed content↔asset pairs and tracking for new content↔asset pairs.
    /// </summary>
    internal class DamTrackingService : IDamTrackingService
    {
        private readonly IDamTrackingRepository _damTrackingRepository;
        private readonly EditUrlResolver _editUrlResolver;
        private readonly IContentLoader _contentLoader;
        private readonly ILanguageBranchRepository _languageBranchRepository;
        private readonly IDamAssetTracker _damAssetTracker;
        private readonly UIOptions _uiOptions;
        private readonly LocalizationService _localizationService;
        private readonly ILogger<DamTrackingService> _logger;

        public DamTrackingService(
            IDamTrackingRepository damTrackingRepository,
            EditUrlResolver editUrlResolver,
            IContentLoader contentLoader,
            ILanguageBranchRepository languageBranchRepository,
            IDamAssetTracker damAssetTracker,
            UIOptions uiOptions,
            LocalizationService localizationService,
            ILogger<DamTrackingService> logger)
        {
            _damTrackingRepository = damTrackingRepository;
            _editUrlResolver = editUrlResolver;
            _contentLoader = contentLoader;
            _languageBranchRepository = languageBranchRepository;
            _damAssetTracker = damAssetTracker;
            _uiOptions = uiOptions;
            _localizationService = localizationService;
            _logger = logger;
        }

        /// <summary>
        /// Synchronizes DAM asset tracking between the CDS (remote DAM service) and CMS content references.
        /// Untracking is performed first, followed by tracking for new content↔asset pairs.
        /// </summary>
        public async Task<DamTrackingServiceResult> RunAsync(Action<string>? onStatusChanged, CancellationToken cancellationToken)
        {
            // Accumulates counts across both phases. It is returned even when cancellation cuts a
            // phase short, so callers receive partial totals.
            DamTrackingServiceResult damResult = new DamTrackingServiceResult();
            // A single reporter serves both phases, so they share one throttle clock.
            ProgressReporter progress = new ProgressReporter(onStatusChanged, _localizationService);

            if (cancellationToken.IsCancellationRequested is false)
            {
                // Both phases work from this one snapshot of removed and new pairs.
                DamTrackingDiff diff = await _damTrackingRepository.GetTrackingDiffAsync(cancellationToken);

                if (cancellationToken.IsCancellationRequested is false)
                {
                    // Tracking waits for untracking to finish. If cancellation arrives during
                    // untracking, the check below skips tracking and AddedTrackings stays zero.
                    await RunUntrack(
                        damResult,
                        progress,
                        diff.RemovedItems,
                        cancellationToken);
                }

                if (cancellationToken.IsCancellationRequested is false)
                {
                    await RunTrack(
                        damResult,
                        progress,
                        diff.NewItems,
                        cancellationToken);
                }
            }

            return damResult;
        }

        /// <summary>
        /// Executes untracking operations by processing removed tracked collection items, checking cancellation between operations.
        /// </summary>
        private async Task RunUntrack(
            DamTrackingServiceResult damResult,
            ProgressReporter progress,
            IReadOnlyList<DamTrackingRemovedItem> removedTrackedCollection,
            CancellationToken cancellationToken)
        {
            // The total counts tracking IDs, not removed items. For example, two items holding 3
            // and 2 IDs give 5, the denominator in "Removing tracking n of 5".
            int removedItemsCount = removedTrackedCollection.Sum(x => x.DamAssetTrackingIDs.Count());
            progress.OnUntrackingStarted(removedItemsCount);

            int processedCount = 0;
            foreach (DamTrackingRemovedItem removedItem in removedTrackedCollection)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                foreach (Guid damTrackingId in removedItem.DamAssetTrackingIDs)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    // The counter advances before the call, so failed attempts still count. The
                    // status line therefore shows attempts made, while RemovedTrackings counts
                    // only successes.
                    progress.OnUntrackingProgress(++processedCount, removedItemsCount);
                    try
                    {
                        // The remote usage is addressed by asset ID and tracking ID, both
                        // formatted "N" (32 hex digits, no hyphens). The local record is deleted
                        // only after this call returns, so any other remote failure leaves it in
                        // place.
                        await _damAssetTracker.UnTrackAsync<DefaultDamTrackingRequestResult?>(
                            removedItem.DamAssetId.ToString("N"),
                            damTrackingId.ToString("N"),
                            extraData: null,
                            cancellationToken: cancellationToken);

                        await _damTrackingRepository.UntrackAssetAsync(damTrackingId, cancellationToken);
                        damResult.RemovedTrackings++;
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                    {
                        // Cancellation during a call ends the phase quietly instead of
                        // propagating. RunAsync then sees the cancelled token and skips tracking.
                        return;
                    }
                    catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
                    {
                        // A 404 means the remote side has nothing left to remove. The local record
                        // is still cleared and counted as a removal, and only a failure of that
                        // local delete is logged.
                        _logger.UntrackNotFound(damTrackingId, removedItem.DamAssetId);
                        try
                        {
                            await _damTrackingRepository.UntrackAssetAsync(damTrackingId, cancellationToken);
                            damResult.RemovedTrackings++;
                        }
                        catch (Exception removeEx)
                        {
                            _logger.ClearLocalTrackingRecordFailed(removeEx, damTrackingId, removedItem.DamAssetId);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is logged and the loop moves on to the next ID; the
                        // local record is kept.
                        _logger.UntrackFailed(ex, damTrackingId, removedItem.DamAssetId);
                    }
                }
            }
        }

        /// <summary>
        /// Executes tracking operations by processing new tracked collection items, checking cancellation between operations.
        /// Tracking responses are inspected for the new CDS tracking ID and persisted to the CMS-side tracking table.
        /// </summary>
        private async Task RunTrack(
            DamTrackingServiceResult damResult,
            ProgressReporter progress,
            IReadOnlyList<DamTrackingNewItem> damAddedItemsCollection,
            CancellationToken cancellationToken)
        {
            // The total counts asset IDs across all new items, since each asset gets its own
            // remote call.
            int addedItemsCount = damAddedItemsCollection.Sum(x => x.DamAssetIDs.Count());
            progress.OnTrackingStarted(addedItemsCount);

            int processedCount = 0;
            foreach (DamTrackingNewItem damAddedItem in damAddedItemsCollection)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // The culture is null when the language branch cannot be loaded or has no culture.
                // The edit URL and the content lookup then run without a specific language.
                CultureInfo? culture = _languageBranchRepository.Load(damAddedItem.LanguageBranchId)?.Culture;

                Url resolvedUrl = _editUrlResolver.GetEditViewUrl(
                    damAddedItem.ContentLink,
                    new EditUrlArguments { Language = culture, ForceHost = true });

                // An absolute edit URL is used as is. A relative one is resolved against
                // UIOptions.EditUrl by standard URI rules, but only when that setting is absolute.
                // Otherwise the result is null and the whole item is skipped.
                Uri? editModeUrl = (resolvedUrl.IsAbsoluteUri)
                    ? new Uri(resolvedUrl.ToString())
                    : (_uiOptions.EditUrl.IsAbsoluteUri)
                        ? new Uri(_uiOptions.EditUrl, resolvedUrl.ToString())
                        : null;

                if (editModeUrl is null)
                {
                    _logger.EditUrlNotResolved(damAddedItem.ContentLink, resolvedUrl, _uiOptions.EditUrl);
                    // A skipped item still advances the counter by all of its asset IDs, so
                    // progress reaches the total. For example, at 4 with three assets the counter
                    // jumps to 7.
                    processedCount += damAddedItem.DamAssetIDs.Count();
                    progress.OnTrackingProgress(processedCount, addedItemsCount);
                    continue;
                }

                // The culture-specific overload is used only when a culture is known, so the page
                // name sent below matches the language branch.
                IContent? contentItem = culture is null
                    ? (_contentLoader.TryGet(damAddedItem.ContentLink, out IContent content) ? content : null)
                    : (_contentLoader.TryGet(damAddedItem.ContentLink, culture, out IContent contentWithCulture) ? contentWithCulture : null);

                if (contentItem is null)
                {
                    _logger.ContentNotFound(damAddedItem.ContentLink);
                    processedCount += damAddedItem.DamAssetIDs.Count();
                    progress.OnTrackingProgress(processedCount, addedItemsCount);
                    continue;
                }

                // The edit URL and content are resolved once per content item and reused for every
                // asset under it.
                foreach (Guid cmpAssetId in damAddedItem.DamAssetIDs)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    // As in untracking, the counter reflects attempts, whereas AddedTrackings
                    // counts only persisted successes.
                    progress.OnTrackingProgress(++processedCount, addedItemsCount);
                    try
                    {
                        // The usage is described by the page name and the absolute edit URL, sent
                        // as name and uri.
                        DefaultDamTrackingRequestResult response = await _damAssetTracker.TrackAsync<DefaultDamTrackingRequestResult>(
                            cmpAssetId.ToString("N"),
                            new
                            {
                                name = contentItem.Name,
                                uri = editModeUrl.ToString()
                            },
                            cancellationToken);

                        // A missing, blank or unparseable ID yields null. In that case no local
                        // record is written and the asset is not counted.
                        Guid? trackingId = ExtractTrackingId(damAddedItem, cmpAssetId, response);
                        if (trackingId is null)
                        {
                            continue;
                        }

                        // The local record ties the content, language branch, asset and remote
                        // tracking ID together. It is written only after the remote call has
                        // returned a valid ID.
                        await _damTrackingRepository.TrackAssetAsync(
                            damAddedItem.ContentLink,
                            damAddedItem.LanguageBranchId,
                            cmpAssetId,
                            trackingId.Value,
                            cancellationToken);

                        damResult.AddedTrackings++;
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure of this asset, remote or local, is logged and the loop
                        // moves on to the next one.
                        _logger.TrackFailed(ex, damAddedItem.ContentLink, cmpAssetId);
                    }
                }
            }
        }

        /// <summary>
        /// Parses the CDS track response and returns the new DamAssetTracking.Id, or null when the response is missing or malformed.
        /// </summary>
        private Guid? ExtractTrackingId(DamTrackingNewItem damAddedItem, Guid cmpAssetId, DefaultDamTrackingRequestResult? response)
        {
            // The checks run in a fixed order (null, then blank, then not a GUID), and each logs
            // its own message before returning null.
            if (response is null)
            {
                _logger.TrackResponseMissing(damAddedItem.ContentLink, cmpAssetId);
                return null;
            }

            if (string.IsNullOrWhiteSpace(response.Id))
            {
                _logger.TrackResponseHasEmptyTrackingId(damAddedItem.ContentLink, cmpAssetId);
                return null;
            }

            // Guid.TryParse accepts both hyphenated and unhyphenated forms, so an ID in the same
            // "N" format used for requests parses too.
            if (!Guid.TryParse(response.Id, out Guid trackingId))
            {
                _logger.TrackResponseHasInvalidTrackingId(damAddedItem.ContentLink, cmpAssetId, response.Id);
                return null;
            }

            return trackingId;
        }

        /// <summary>
        /// Aggregates per-phase progress into a single status-line string and pushes it to the job's status callback.
        /// Always formats in invariant culture so log/UI text is stable across locales.
        /// Throttles updates: each phase's first call always emits (so phase start is visible), then subsequent
        /// calls emit only when <see cref="ProgressUpdateInterval"/> has elapsed since the last emission.
        /// </summary>
        private sealed class ProgressReporter
        {
            /// <summary>
            /// With 500 ms, progress calls at 0, 200 and 600 ms after an emission emit only at 600
            /// ms.
            /// </summary>
            private static readonly TimeSpan ProgressUpdateInterval = TimeSpan.FromMilliseconds(500);

            /// <summary>
            /// When this is null, every Report call returns immediately, skipping both the
            /// localization lookup and formatting.
            /// </summary>
            private readonly Action<string>? _onStatusChanged;
            private readonly LocalizationService _localizationService;

            // Throttle clock for progress emissions. Tracking and untracking run sequentially and
            // never overlap, so plain DateTime is sufficient — no Interlocked reads/writes needed.
            private DateTime _lastProgressUpdate = DateTime.MinValue;

            public ProgressReporter(Action<string>? onStatusChanged, LocalizationService localizationService)
            {
                _onStatusChanged = onStatusChanged;
                _localizationService = localizationService;
            }

            public void OnUntrackingStarted(int totalCount)
            {
                // Start messages pass reset true, so each phase's total is shown even if a
                // progress line was emitted moments before.
                Report(
                    "/episerver/cmpdamintegration/scheduledjob/damtracking/untrackingstart",
                    "Starting to remove {0} DAM trackings...",
                    reset: true,
                    totalCount);
            }

            public void OnUntrackingProgress(int current, int total)
            {
                // Progress calls pass reset false and are subject to the throttle. Skipped
                // intermediate counts are simply dropped, not queued.
                Report(
                    "/episerver/cmpdamintegration/scheduledjob/damtracking/untrackingprogress",
                    "Removing tracking {0} of {1}...",
                    reset: false,
                    current, total);
            }

            public void OnTrackingStarted(int totalCount)
            {
                Report(
                    "/episerver/cmpdamintegration/scheduledjob/damtracking/trackingstart",
                    "Starting to add {0} DAM trackings...",
                    reset: true,
                    totalCount);
            }

            public void OnTrackingProgress(int current, int total)
            {
                Report(
                    "/episerver/cmpdamintegration/scheduledjob/damtracking/trackingprogress",
                    "Adding tracking {0} of {1}...",
                    reset: false,
                    current, total);
            }

            /// <summary>
            /// The args fill the format placeholders in order: one total for start messages, or
            /// current and total for progress messages.
            /// </summary>
            private void Report(string localizationKey, string fallback, bool reset, params object[] args)
            {
                if (_onStatusChanged is null)
                {
                    return;
                }

                DateTime now = DateTime.UtcNow;
                // Only non-reset calls are throttled. A reset call emits and also restarts the
                // interval for the progress calls that follow.
                if (!reset && (now - _lastProgressUpdate) < ProgressUpdateInterval)
                {
                    return;
                }

                // The timestamp is updated only when a message is actually emitted, so suppressed
                // calls do not extend the wait.
                _lastProgressUpdate = now;

                // The localized text for the key is used, with the English fallback when no
                // translation exists. Both must keep the same placeholders, or string.Format
                // fails.
                string format = _localizationService.GetString(localizationKey, fallback);
                string message = string.Format(CultureInfo.InvariantCulture, format, args);

                _onStatusChanged(message);
            }
        }
    }
}
