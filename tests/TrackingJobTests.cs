/*
 * Tests the DAM tracking job, along with the tracking service, repository and database behind it,
 * on the host's seed pages. Each test starts its own host. It uses either the module's tracker
 * talking to a local CMP app or the Tracker fake, which StartAsync registers before AddDamUI. The
 * job or IDamTrackingService.RunAsync compares the asset references found in content with the rows
 * in IDamTrackingDatabase, tracks new references and untracks rows that lost theirs. The tests
 * check the counts a run reports, the rows it writes and the lineages CMP received. The last test
 * covers the filter that hides the job.
 */
using System.Net;
using System.Text.Json;
using Cmp.StandIn;
using EPiServer.Cms.DamIntegration.UI.DataAccess;
using EPiServer.Cms.DamIntegration.UI.Internal;
using EPiServer.Cms.DamIntegration.UI.Service;
using EPiServer.Cms.Shell.UI.Rest;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace EPiServer.Cms.DamIntegration.UI.Tests;

public class TrackingJobTests
{
    private static readonly Guid Image1 = new("aa000000-0000-4000-8000-000000000001");
    private static readonly Guid Image2 = new("aa000000-0000-4000-8000-000000000002");
    private static readonly Guid Video = new("aa000000-0000-4000-8000-000000000003");

    /// <summary>Answers every track call with the tracking id it is given; an untrack is never expected.</summary>
    private sealed class Tracker(Func<CancellationToken, Task<string>> trackingId) : IDamAssetTracker
    {
        /// <summary>
        /// Incremented with Interlocked so that calls made in parallel are all counted.
        /// </summary>
        public int Calls;

        public async Task<T> TrackAsync<T>(string assetId, object extraData, CancellationToken cancellationToken = default)
        {
            Interlocked.Increment(ref Calls);
            // The delegate gets the caller's token, which lets a test block until the run is
            // cancelled. The double cast works only when T is DefaultDamTrackingRequestResult or a
            // type it derives from.
            return (T)(object)new DefaultDamTrackingRequestResult { Id = await trackingId(cancellationToken) };
        }

        public Task<T> UnTrackAsync<T>(string assetId, string trackingId, object extraData, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();
    }

    /// <summary>
    /// Without a tracker only the host's defaults apply, so the module's own tracker serves the
    /// run.
    /// </summary>
    private static Task<WebApplication> StartAsync(Dictionary<string, string?>? settings = null, IDamAssetTracker? tracker = null) =>
        TestHost.StartAsync(settings, services => { if (tracker is not null) services.AddSingleton(tracker); });

    private static Task<IReadOnlyList<TrackedRow>> Rows(WebApplication app) =>
        app.Services.GetRequiredService<IDamTrackingDatabase>().GetTrackedRowsAsync(CancellationToken.None);

    [Fact]
    public async Task Job_TracksEachSeedReferenceOnce_WithThePageNameAndEditUrl()
    {
        await using var cmp = await TestHost.StartCmpAsync();
        await using var app = await StartAsync(TestHost.CmpClientAt(cmp.Urls.First()));
        // ActivatorUtilities fills the job's constructor from the host's services. The job is
        // disposable, hence the using.
        using var job = ActivatorUtilities.CreateInstance<DamTrackingJob>(app.Services);

        // The seed holds six references. The second run finds every one tracked and adds nothing.
        Assert.Equal("Job finished with 6 new trackings and 0 removed trackings.", job.Execute());
        Assert.Equal("Job finished with 0 new trackings and 0 removed trackings.", job.Execute());

        // Expected lineage text is the asset id in "N" form, the page name in that language and
        // the page's edit URL. For Image1 on page 5 in sv, the name is Hem and the URL ends in
        // ?language=sv#content=5.
        static string Usage(Guid asset, string name, string language, int page) =>
            $"{asset:N} {name} http://127.0.0.1:5000/EPiServer/CMS/?language={language}#content={page}";
        var lineages = cmp.Services.GetRequiredService<CmpStore>().GetLineages();
        // Both sides are ordered, so the order in which references get tracked does not matter.
        Assert.Equal(
            new[]
            {
                Usage(Image1, "Home", "en", 5), Usage(Video, "Home", "en", 5), Usage(Image1, "Hem", "sv", 5), Usage(Video, "Hem", "sv", 5),
                Usage(Image2, "About us", "en", 6), Usage(Image2, "Om oss", "sv", 6),
            }.Order(),
            lineages.Select(l => $"{l.AssetId} {l.Name} {l.Uri}").Order());
        // Each row stores the lineage id that CMP returned as its tracking id, asset by asset.
        Assert.Equal(lineages.Select(l => $"{l.AssetId} {l.Id}").Order(), (await Rows(app)).Select(r => $"{r.DamAssetId:N} {r.DamAssetTrackingId:N}").Order());
    }

    [Fact]
    public async Task Diff_ListsUntrackedReferencesAsNew_AndRowsWithoutAReferenceAsRemoved()
    {
        await using var app = await StartAsync();
        var database = app.Services.GetRequiredService<IDamTrackingDatabase>();
        // Three rows exist before the diff. Image1 on page 5, branch 1, matches a reference;
        // Image2 on page 5, branch 1, does not; and page 7 is missing.
        var (stale, staleOfMissingPage) = (Guid.NewGuid(), Guid.NewGuid());
        await database.TrackAssetAsync(new ContentReference(5), 1, Image1, Guid.NewGuid(), CancellationToken.None);
        await database.TrackAssetAsync(new ContentReference(5), 1, Image2, stale, CancellationToken.None);
        await database.TrackAssetAsync(new ContentReference(7), 2, Image2, staleOfMissingPage, CancellationToken.None);

        // Traced: 5/1 lists only Video because Image1 is already tracked there, while 5/2 lists
        // both. Image2 appears on page 6 in branches 1 and 2.
        var diff = await app.Services.GetRequiredService<IDamTrackingRepository>().GetTrackingDiffAsync(CancellationToken.None);

        // The missing image and the PDF (its source is not activated) resolve to no content, so they are not tracked.
        Assert.Equal(
            new[] { $"5/1 {Video}", $"5/2 {Image1},{Video}", $"6/1 {Image2}", $"6/2 {Image2}" },
            diff.NewItems.Select(i => $"{i.ContentLink}/{i.LanguageBranchId} {string.Join(",", i.DamAssetIDs.Order())}").Order());
        // Both stale rows belong to Image2, so they form one removed item that carries both
        // tracking ids.
        var removed = Assert.Single(diff.RemovedItems);
        Assert.Equal(Image2, removed.DamAssetId);
        Assert.Equal(new[] { stale, staleOfMissingPage }.Order(), removed.DamAssetTrackingIDs.Order());
    }

    [Theory]
    [InlineData(true, 1)]
    [InlineData(false, 0)]
    public async Task Untrack_ClearsTheRow_WhenTheServiceAnswers404(bool serviceReachable, int removed)
    {
        // The running stand-in knows no lineage of the stale row, so it answers 404; nothing answers on port 1.
        await using var cmp = await TestHost.StartCmpAsync();
        // The single row written here has a lineage unknown to CMP. Only a 404 counts the row as
        // removed; a failed connection keeps it for a later run.
        await using var app = await StartAsync(TestHost.CmpClientAt(serviceReachable ? cmp.Urls.First() : "http://127.0.0.1:1"));
        var trackingId = Guid.NewGuid();
        await app.Services.GetRequiredService<IDamTrackingDatabase>().TrackAssetAsync(new ContentReference(5), 1, Image2, trackingId, CancellationToken.None);

        var result = await app.Services.GetRequiredService<IDamTrackingService>().RunAsync(_ => { }, CancellationToken.None);

        Assert.Equal(removed, result.RemovedTrackings);
        Assert.Equal(removed == 0, (await Rows(app)).Any(r => r.DamAssetTrackingId == trackingId));
    }

    [Theory]
    [InlineData("not-a-guid")]
    [InlineData(" ")]
    public async Task Track_WithoutAValidTrackingIdInTheResponse_WritesNoRow_AndGoesOn(string trackingId)
    {
        // The fake answers every call with the same unusable id.
        var tracker = new Tracker(_ => Task.FromResult(trackingId));
        await using var app = await StartAsync(tracker: tracker);

        var result = await app.Services.GetRequiredService<IDamTrackingService>().RunAsync(_ => { }, CancellationToken.None);

        // All six references are tried and none gives a row. An unparsable id skips its reference
        // without ending the run.
        Assert.Equal((0, 6), (result.AddedTrackings, tracker.Calls));
        Assert.Empty(await Rows(app));
    }

    [Theory]
    [InlineData(typeof(JsonException))] // a malformed response
    [InlineData(typeof(TaskCanceledException))] // a timed-out call, while the job is not stopped
    public async Task Track_WhenOneAssetFailsWithANonHttpError_TracksTheRest(Type error)
    {
        var calls = 0;
        // Only the first call throws the given exception, created with its parameterless
        // constructor. Every other call returns a fresh GUID, so five of six references are
        // tracked.
        var tracker = new Tracker(_ => Interlocked.Increment(ref calls) == 1 ? throw (Exception)Activator.CreateInstance(error)! : Task.FromResult(Guid.NewGuid().ToString()));
        await using var app = await StartAsync(tracker: tracker);

        var result = await app.Services.GetRequiredService<IDamTrackingService>().RunAsync(_ => { }, CancellationToken.None);

        Assert.Equal((5, 6), (result.AddedTrackings, tracker.Calls));
        Assert.Equal(5, (await Rows(app)).Count);
    }

    [Fact]
    public async Task Stop_CancelsTheRunningJob()
    {
        var called = new TaskCompletionSource();
        // The first call signals the test and then waits until its token is cancelled, at which
        // point Task.Delay throws TaskCanceledException.
        var tracker = new Tracker(async cancellation =>
        {
            called.TrySetResult();
            await Task.Delay(Timeout.Infinite, cancellation);
            return Guid.NewGuid().ToString();
        });
        await using var app = await StartAsync(tracker: tracker);
        using var job = ActivatorUtilities.CreateInstance<DamTrackingJob>(app.Services);
        var statusUpdates = new System.Collections.Concurrent.ConcurrentQueue<string>();
        // Status events may be raised off the test's thread, hence the concurrent queue.
        job.StatusChanged += statusUpdates.Enqueue;

        var run = Task.Run(job.Execute);
        // The timeouts make the test fail, not hang, if the call never comes or the job never
        // ends.
        await called.Task.WaitAsync(TimeSpan.FromSeconds(30));
        job.Stop();

        // Unlike the TaskCanceledException in the test above, this one follows Stop, so the run
        // ends. One call was made, no row was written, and the final status names the
        // cancellation.
        Assert.Equal("Job cancelled with 0 new trackings and 0 removed trackings.", await run.WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.Equal("The Optimizely DAM Tracking Job has been cancelled.", statusUpdates.Last());
        Assert.Equal(1, tracker.Calls);
        Assert.Empty(await Rows(app));
    }

    [Theory]
    [InlineData(true, true, true)]
    [InlineData(false, true, false)]
    [InlineData(true, false, false)]
    public async Task Filter_KeepsTheJob_OnlyWithTrackingOnAndTheLibraryIndexed(bool trackingEnabled, bool cmpIndexed, bool kept)
    {
        // Configuration switches tracking on or off. The library counts as not indexed when the
        // Graph seed lists no sources.
        var settings = new Dictionary<string, string?> { ["Optimizely:Cms:DamUI:TrackingEnabled"] = trackingEnabled.ToString() };
        if (!cmpIndexed)
        {
            settings["CmsStandIn:GraphSeed"] = TestHost.GraphSeedWithoutCmp();
        }

        await using var app = await StartAsync(settings);
        // The tracking job is recognised by DamTrackingJob.GUID; the jobs around it carry random
        // ids.
        var (before, tracking, after) = (new ScheduledJob { ID = Guid.NewGuid() }, new ScheduledJob { ID = new Guid(DamTrackingJob.GUID) }, new ScheduledJob { ID = Guid.NewGuid() });

        var jobs = await Assert.Single(app.Services.GetServices<IScheduledJobFilter>()).FilterAsync([before, tracking, after]);

        // The other jobs always pass, in their order. The tracking job stays only when both
        // conditions hold.
        Assert.Equal(kept ? [before, tracking, after] : [before, after], jobs);
    }
}
