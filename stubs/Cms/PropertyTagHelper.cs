// Stand-in for the CMS host's property tag helper: `epi-property` on any element names a model property;
// the registered IPropertyRenderers for the value's type are asked in their order, and the first that
// wants the value renders it onto the element. Otherwise the element stays as written.
using System.Reflection;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Razor.TagHelpers;

namespace EPiServer.Web.Mvc.TagHelpers;

[HtmlTargetElement(Attributes = "epi-property")]
public class PropertyTagHelper(IEnumerable<IPropertyRenderer> renderers) : TagHelper
{
    [HtmlAttributeName("epi-property")]
    public required ModelExpression Property { get; set; }

    public override async Task ProcessAsync(TagHelperContext context, TagHelperOutput output)
    {
        if (Property.Model is not { } value)
        {
            return;
        }

        // A renderer applies when its PropertyRenderer<T> attribute's T takes the value; lower orders are asked first.
        var applicable = renderers
            .Select(r => (Renderer: r, Attribute: r.GetType().GetCustomAttributes().FirstOrDefault(a => a.GetType().IsGenericType
                && a.GetType().GetGenericTypeDefinition() == typeof(PropertyRendererAttribute<>) && a.GetType().GetGenericArguments()[0].IsInstanceOfType(value))))
            .Where(r => r.Attribute is not null)
            .OrderBy(r => (int)r.Attribute!.GetType().GetProperty(nameof(PropertyRendererAttribute<object>.Order))!.GetValue(r.Attribute)!);
        foreach (var (renderer, _) in applicable)
        {
            if (await renderer.ShouldRenderAsync(value))
            {
                // The renderer sees what the view wrote inside the element as the output's content.
                output.Content.SetHtmlContent(await output.GetChildContentAsync());
                await renderer.RenderAsync(Property, output, null);
                return;
            }
        }
    }
}
