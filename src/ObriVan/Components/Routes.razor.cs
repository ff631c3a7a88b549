/*
 * Sets up the Router to find routable pages in the program's own assembly. A matched address
 * renders through a RouteView with MainLayout as the default layout, and an unmatched one renders
 * the NotFound page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using ObriVan.Components.Layout;
using ObriVan.Components.Pages;

namespace ObriVan.Components;

/// <summary>
/// Finds the pages by their [Route] attributes and renders them in MainLayout; unknown addresses
/// get the NotFound page.
/// </summary>
public class Routes : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Router>(0);
        builder.AddComponentParameter(1, nameof(Router.AppAssembly), typeof(Program).Assembly);
        builder.AddComponentParameter(2, nameof(Router.NotFoundPage), typeof(NotFound));
        // The Found template is a curried lambda: the router supplies the RouteData, and the inner
        // fragment writes into its own builder, so its sequence numbers restart at 0.
        builder.AddComponentParameter(3, nameof(Router.Found), (RenderFragment<Microsoft.AspNetCore.Components.RouteData>)(routeData => found =>
        {
            found.OpenComponent<RouteView>(0);
            found.AddComponentParameter(1, nameof(RouteView.RouteData), routeData);
            found.AddComponentParameter(2, nameof(RouteView.DefaultLayout), typeof(MainLayout));
            found.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
