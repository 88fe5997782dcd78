// Stand-in for the CMS host's scheduled jobs admin: lists the modules' [ScheduledJob] classes through
// every IScheduledJobFilter, starts one (runs Execute and answers its message and status updates) and
// stops a running one.
using System.Collections.Concurrent;
using System.Reflection;
using EPiServer.Cms.Shell.UI.Rest;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Localization;
using EPiServer.Scheduler;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.StandIn;

public static partial class BackOffice
{
    static partial void MapScheduledJobs(RouteGroupBuilder standIn)
    {
        // The job instances running now, by job id, so that stop can reach them.
        var running = new ConcurrentDictionary<Guid, ScheduledJobBase>();

        // Every [ScheduledJob] class is listed and startable here, Hidden ones included, and
        // nothing runs on its own: DefaultEnabled, IntervalLength and IntervalType are never read,
        // whereas the CMS scheduler runs enabled jobs on their interval and leaves hidden jobs out
        // of the admin list.
        static IEnumerable<ScheduledJob> Jobs(LocalizationService localization) =>
            from type in CmsStandInExtensions.ModuleTypes
            let attribute = type.GetCustomAttribute<ScheduledJobAttribute>()
            where attribute is not null && typeof(ScheduledJobBase).IsAssignableFrom(type)
            select new ScheduledJob
            {
                ID = Guid.Parse(attribute.GUID), JobType = type,
                Name = localization.GetString($"{attribute.LanguagePath}/displayname", attribute.DisplayName ?? type.Name)
            };

        standIn.MapGet("/jobs", async (LocalizationService localization, IEnumerable<IScheduledJobFilter> filters, CancellationToken cancellation) =>
        {
            var jobs = Jobs(localization);
            foreach (var filter in filters.OrderBy(f => f.Rank))
            {
                jobs = await filter.FilterAsync(jobs, cancellation);
            }

            return jobs.Select(j => new { j.ID, j.Name });
        });

        standIn.MapPost("/jobs/{id:guid}/start", async (Guid id, LocalizationService localization, IServiceProvider services) =>
        {
            if (Jobs(localization).FirstOrDefault(j => j.ID == id) is not { } scheduledJob)
            {
                return Results.NotFound();
            }

            var job = (ScheduledJobBase)ActivatorUtilities.CreateInstance(services, scheduledJob.JobType!);
            if (!running.TryAdd(id, job))
            {
                (job as IDisposable)?.Dispose();
                return Results.Conflict();
            }

            var statusUpdates = new List<string>();
            job.StatusChanged += status => { lock (statusUpdates) { statusUpdates.Add(status); } };
            try
            {
                var message = await Task.Run(job.Execute);
                lock (statusUpdates) { return Results.Ok(new { Message = message, StatusUpdates = statusUpdates.ToList() }); }
            }
            finally
            {
                running.TryRemove(id, out _);
                (job as IDisposable)?.Dispose();
            }
        });

        standIn.MapPost("/jobs/{id:guid}/stop", (Guid id) =>
        {
            if (!running.TryGetValue(id, out var job))
            {
                return Results.NotFound();
            }

            job.Stop();
            return Results.NoContent();
        });
    }
}
