/*
 * Writes the whole HTML page by hand as a render tree: a fixed head (charset, viewport, base href,
 * title), a HeadOutlet where pages add their own head content, and a body holding the Routes
 * component followed by the framework script.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ObriVan.Components;

/// <summary>
/// The root document: head outlet, the router and the framework script that starts the
/// interactive pages.
/// </summary>
public class App : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers stay constant literals in increasing order because the renderer matches
        // frames between renders by them.
        builder.AddMarkupContent(0, "<!DOCTYPE html>\r\n");
        builder.OpenElement(1, "html");
        builder.AddAttribute(2, "lang", "en");
        builder.AddMarkupContent(3, "<head><meta charset=\"utf-8\" /><meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\" /><base href=\"/\" /><title>ObriVan</title>");
        builder.OpenComponent<HeadOutlet>(4);
        builder.CloseComponent();
        builder.AddMarkupContent(5, "</head>");
        builder.OpenElement(6, "body");
        builder.OpenComponent<Routes>(7);
        builder.CloseComponent();
        // The script follows Routes in the body, so the prerendered page markup comes before it.
        builder.AddMarkupContent(8, "<script src=\"_framework/blazor.web.js\"></script>");
        builder.CloseElement();
        builder.CloseElement();
    }
}
