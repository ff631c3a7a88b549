using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ObriVan.Components.Layout;

/// <summary>
/// The site chrome around every page: a main element holding the page body.
/// </summary>
public class MainLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "main");
        builder.AddAttribute(1, "class", "page");
        builder.AddContent(2, Body);
        builder.CloseElement();
    }
}
