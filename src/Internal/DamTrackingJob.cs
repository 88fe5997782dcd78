/*
 * Runs the DAM tracking service as a stoppable scheduled job that repeats every seven days but is
 * disabled until turned on. Execute creates a cancellation source and keeps it in a field so Stop
 * can reach it. It then waits for the tracking run and returns a localized summary of added and
 * removed trackings. Stop cancels that source and reports a cancellation status, and Dispose
 * releases any source still held.
 */
using EPiServer.Cms.DamIntegration.UI.Internal.Service;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Localization;
using EPiServer.Scheduler;
using System;
using System.Globalization;
using System.Threading;

namespace EPiServer.Cms.DamIntegration.UI.Internal
{
    [ScheduledJob(
        GUID = GUID,
        DefaultEnabled = false,
        IntervalLength = 7,
        IntervalType = ScheduledIntervalType.Days,
        LanguagePath = "/episerver/cmpdamintegration/scheduledjob/damtracking",
        Hidden = false,
        Restartable = true)
    ]
    internal class DamTrackingJob : ScheduledJobBase, IDisposable
    {
        internal const string GUID = "4b52d829-5c5e-4fea-9af0-c6a09805fefe";
        private readonly LocalizationService _localizationService;
        private readonly IDamTrackingService _damTrackingService;
        private CancellationTokenSource? _cancellationTokenSource;
        
        public DamTrackingJob(IDamTrackingService damTrackingService, LocalizationService localizationService)
        {
            _damTrackingService = damTrackingService;
            _localizationService = localizationService;
            IsStoppable = true;
        }

        /// <summary>
        /// Called when a scheduled job executes
        /// </summary>
        /// <returns>A status message to be stored in the database log and visible from admin mode</returns>
        public override string Execute()
        {
            var cancellationTokenSource = _cancellationTokenSource = new CancellationTokenSource();
            try
            {
                // The async run is waited on synchronously because Execute must return a string.
                // OnStatusChanged is passed in so the service can report progress while it runs.
                var result = _damTrackingService.RunAsync(OnStatusChanged, cancellationTokenSource.Token).GetAwaiter().GetResult();

                // The message depends only on whether cancellation was requested, even if the run
                // finished anyway. Both messages show the counts from the result.
                var (resourceKey, messageTemplate) = cancellationTokenSource.IsCancellationRequested
                    ? ("/episerver/cmpdamintegration/scheduledjob/damtracking/cancelledwithresultsmessage", "Job cancelled with {0} new trackings and {1} removed trackings.")
                    : ("/episerver/cmpdamintegration/scheduledjob/damtracking/finishedmessage", "Job finished with {0} new trackings and {1} removed trackings.");
                var message = _localizationService.GetString(resourceKey, messageTemplate);

                return string.Format(CultureInfo.InvariantCulture, message, result.AddedTrackings, result.RemovedTrackings);
            }
            finally
            {
                // The field is cleared before disposal, so a later Stop finds nothing to cancel.
                _cancellationTokenSource = null;
                cancellationTokenSource.Dispose();
            }
        }

        public override void Stop()
        {
            try
            {
                // With no run in progress the field is null, Cancel is skipped, and the
                // cancellation message is still reported. If Execute's finally disposed the source
                // after it was read here, Cancel throws, and Stop returns without reporting.
                _cancellationTokenSource?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            OnStatusChanged(_localizationService.GetString(
                "/episerver/cmpdamintegration/scheduledjob/damtracking/cancellationmessage",
                "The Optimizely DAM Tracking Job has been cancelled."));
        }

        public void Dispose()
        {
            _cancellationTokenSource?.Dispose();
        }
    }
}
