/*
 * Razor HTML helper extensions take a view-model expression that yields a DAM asset reference,
 * either a ContentReference or a GUID. They load that content and pass it, with any extra
 * attributes, to DAMAssetHtmlContentService.GetHtmlContent. Each overload compiles the expression
 * and runs it against the current model on every call. A null reference, Guid.Empty or content the
 * loader cannot find yields empty HTML instead of an exception.
 */
using System.Linq.Expressions;
using EPiServer.Cms.DamIntegration.UI.Internal.Service;
using EPiServer.Core;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.Cms.DamIntegration.UI.Helpers;

public static class DamHtmlHelpers
{
    public static IHtmlContent RenderTagWithMetadata<TModel>(this IHtmlHelper<TModel> htmlHelper,
                                                             Expression<Func<TModel, ContentReference>> expression,
                                                             Dictionary<string, string>? additionalAttributes = null)
    {
        var contentLink = expression.Compile().Invoke(htmlHelper.ViewData.Model);

        if (contentLink is null)
        {
            return HtmlString.Empty;
        }

        // The loader is resolved from the request's service provider; GetRequiredService throws if
        // no IContentLoader is registered there.
        var contentLoader = htmlHelper.ViewContext.HttpContext.RequestServices.GetRequiredService<IContentLoader>();
        // The content is loaded as IContent, so it can be of any content type, and GetHtmlContent
        // decides the markup.
        if (!contentLoader.TryGet<IContent>(contentLink, out var content))
        {
            return HtmlString.Empty;
        }

        return DAMAssetHtmlContentService.GetHtmlContent(content, additionalAttributes);
    }

    public static IHtmlContent RenderTagWithMetadata<TModel>(this IHtmlHelper<TModel> htmlHelper,
                                                             Expression<Func<TModel, Guid>> expression,
                                                             Dictionary<string, string>? additionalAttributes = null)
    {
        var contentGuid = expression.Compile().Invoke(htmlHelper.ViewData.Model);
        if (contentGuid.Equals(Guid.Empty))
        {
            return HtmlString.Empty;
        }

        var contentLoader = htmlHelper.ViewContext.HttpContext.RequestServices.GetRequiredService<IContentLoader>();
        if (!contentLoader.TryGet<IContent>(contentGuid, out var content))
        {
            return HtmlString.Empty;
        }

        return DAMAssetHtmlContentService.GetHtmlContent(content, additionalAttributes);
    }
}
