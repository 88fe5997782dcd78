// Stand-in for the CMS host's back-office UI: small endpoints under /EPiServer/standin/ that call the
// module's extension points the way the host's UI would. Each group of endpoints lives in a file of its own.
using EPiServer.Notification;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace EPiServer.StandIn;

public static partial class BackOffice
{
    public static void MapBackOffice(this IEndpointRouteBuilder app)
    {
        var standIn = app.MapGroup("/EPiServer/standin").RequireAuthorization();

        // The signed-in user's notifications.
        standIn.MapGet("/notifications", (HttpContext context, InMemoryNotifier notifier) =>
            notifier.ListFor(context.User.Identity!.Name!).Select(m => new { m.ChannelName, Sender = m.Sender?.UserName, m.Content }));

        MapScheduledJobs(standIn);
        MapMenuAndModule(standIn);
        MapEditorExtensions(standIn);
    }

    static partial void MapScheduledJobs(RouteGroupBuilder standIn);

    static partial void MapMenuAndModule(RouteGroupBuilder standIn);

    static partial void MapEditorExtensions(RouteGroupBuilder standIn);
}
