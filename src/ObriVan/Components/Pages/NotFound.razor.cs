/*
 * Renders a fixed not-found message at /not-found inside the main layout.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ObriVan.Components.Pages;

[Layout(typeof(ObriVan.Components.Layout.MainLayout))]
[Route("/not-found")]
public class NotFound : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers 0 and 1 stay constant so the renderer can match frames between renders.
        builder.AddMarkupContent(0, "<h3>Not Found</h3>\r\n");
        builder.AddMarkupContent(1, "<p>Sorry, the content you are looking for does not exist.</p>");
    }
}
