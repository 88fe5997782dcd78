/*
 * Hides the DAM tracking job from the scheduled job list when tracking is turned off in options or
 * the DAM is not available; otherwise the list passes through unchanged.
 */
using EPiServer.Cms.DamIntegration.UI.Internal.Service;
using EPiServer.Cms.Shell.UI.Rest;
using EPiServer.DataAbstraction;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EPiServer.Cms.DamIntegration.UI.Internal
{
    internal class DamScheduledJobFilter : IScheduledJobFilter
    {
        private readonly IDamAvailabilityChecker _damAvailabilityChecker;
        private readonly IOptionsMonitor<DamUIOptions> _damUiOptionsMonitor;

        public DamScheduledJobFilter(IDamAvailabilityChecker damAvailabilityChecker, IOptionsMonitor<DamUIOptions> damUiOptions)
        {
            _damAvailabilityChecker = damAvailabilityChecker;
            _damUiOptionsMonitor = damUiOptions;
        }

        public int Rank => 100;

        public async Task<IEnumerable<ScheduledJob>> FilterAsync(IEnumerable<ScheduledJob> jobs, CancellationToken cancellation = default)
        {
            // CurrentValue reads the latest options on each call. The availability check is
            // skipped when tracking is already off.
            var filterScheduler = !_damUiOptionsMonitor.CurrentValue.TrackingEnabled ||
                !await _damAvailabilityChecker.IsDamAvailableAsync(cancellation);

            if (filterScheduler)
            {
                // Only the job with DamTrackingJob's GUID is removed, and the other jobs keep
                // their order.
                return jobs.Where(job => job.ID != new Guid(DamTrackingJob.GUID));
            }

            return jobs;
        }
    }
}
