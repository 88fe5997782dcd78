// The site: one page per seeded page, rendering its asset references (Views/Site/Index.cshtml).
using EPiServer.Core;
using EPiServer.Web;
using Microsoft.AspNetCore.Mvc;

public class SiteController(IContentLoader contentLoader, IPermanentLinkMapper permanentLinks) : Controller
{
    /// <summary>
    /// The int constraint keeps non-numeric ids off this action. A page that TryGet cannot load
    /// answers 404; otherwise the view gets the page wrapped in SitePage.
    /// </summary>
    [HttpGet("/site/{id:int}")]
    public IActionResult Index(int id) =>
        contentLoader.TryGet(new ContentReference(id), out IContent page) ? View(new SitePage(page, permanentLinks)) : NotFound();
}

public class SitePage(IContent page, IPermanentLinkMapper permanentLinks)
{
    public string Name => page.Name;
    public ContentReference? HeroImage => Reference(nameof(HeroImage));
    public ContentReference? Video => Reference(nameof(Video));
    public ContentReference? Report => Reference(nameof(Report));
    public ContentReference? MissingImage => Reference(nameof(MissingImage));
    /// <summary>
    /// Guid.Empty covers two cases: the page has no hero reference, or the permanent link mapper
    /// finds no entry for that reference.
    /// </summary>
    public Guid HeroImageGuid => HeroImage is { } link ? permanentLinks.Find(link)?.Guid ?? Guid.Empty : Guid.Empty;

    /// <summary>
    /// Gives null when the page has no property of that name or when its value is not a
    /// ContentReference.
    /// </summary>
    private ContentReference? Reference(string name) => page.Property[name]?.Value as ContentReference;
}
