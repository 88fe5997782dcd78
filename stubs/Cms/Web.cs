// Stand-in for the CMS host's web layer (EPiServer.Web.*): URLs, permanent links, edit URLs and the
// property renderers that the host's property tag helper asks.
using System.Collections.Specialized;
using System.Globalization;
using System.Web;
using EPiServer.Core;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Razor.TagHelpers;

namespace EPiServer
{
    public class Url
    {
        private readonly string _url;

        public Url(string url) => _url = url;

        public bool IsAbsoluteUri => Uri.IsWellFormedUriString(_url, UriKind.Absolute);

        public override string ToString() => _url;
    }

    /// <summary>An absolute URL whose query can be changed through QueryCollection.</summary>
    public class UrlBuilder
    {
        private readonly Uri _uri;

        /// <summary>
        /// Relative URIs fail here, since Uri.Query throws InvalidOperationException for them; the
        /// CMS's UrlBuilder also takes relative URLs.
        /// </summary>
        public UrlBuilder(Uri uri)
        {
            _uri = uri;
            QueryCollection = HttpUtility.ParseQueryString(uri.Query);
        }

        public NameValueCollection QueryCollection { get; }

        public override string ToString() => new UriBuilder(_uri) { Query = QueryCollection.ToString() }.Uri.ToString();
    }
}

namespace EPiServer.Web
{
    public class PermanentLinkMap
    {
        public required Guid Guid { get; init; }
        public required ContentReference ContentReference { get; init; }
        public Uri PermanentLinkUrl => new($"/link/{Guid:N}", UriKind.Relative);
    }

    public interface IPermanentLinkMapper
    {
        PermanentLinkMap? Find(ContentReference contentReference);
    }

    public class UIOptions
    {
        public Uri EditUrl { get; set; } = new("/EPiServer/CMS/", UriKind.Relative);
    }
}

namespace EPiServer.Web.Routing
{
    public class EditUrlArguments
    {
        public CultureInfo? Language { get; set; }
        public bool ForceHost { get; set; }
    }

    /// <summary>The edit view of a content item: UIOptions.EditUrl with the language and the content link.</summary>
    public class EditUrlResolver
    {
        private readonly EPiServer.Web.UIOptions _uiOptions;

        public EditUrlResolver(EPiServer.Web.UIOptions uiOptions) => _uiOptions = uiOptions;

        public virtual Url GetEditViewUrl(ContentReference contentLink, EditUrlArguments arguments)
        {
            var relative = $"?language={arguments.Language?.Name}#content={contentLink}";
            return arguments.ForceHost && _uiOptions.EditUrl.IsAbsoluteUri
                ? new Url(new Uri(_uiOptions.EditUrl, relative).ToString())
                : new Url(_uiOptions.EditUrl + relative);
        }
    }
}

namespace EPiServer.Web.Mvc.TagHelpers
{
    public interface IPropertyRenderer
    {
        ValueTask<bool> ShouldRenderAsync(object property);
        Task RenderAsync(ModelExpression propertyExpression, TagHelperOutput output, Internal.PropertyRenderingContext? propertyRenderingContext);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PropertyRendererAttribute<T> : Attribute
    {
        public PropertyRendererAttribute(int order) => Order = order;
        public int Order { get; }
    }
}

namespace EPiServer.Web.Mvc.TagHelpers.Internal
{
    public class PropertyRenderingContext { }
}
