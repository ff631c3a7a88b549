/*
 * Requests an address that no route serves and checks for a 404 whose page still comes through the
 * app layout and loads the Blazor script.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc.Testing;

namespace ObriVan.Tests;

public class NotFoundTests(WebApplicationFactory<Program> factory) : IClassFixture<WebApplicationFactory<Program>>
{
    [Fact]
    public async Task UnknownAddressShowsNotFoundPageInsideLayout()
    {
        using var client = factory.CreateClient();

        using var response = await client.GetAsync("/no/such/page");
        var html = await response.Content.ReadAsStringAsync();

        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        // The \s* lets whitespace or line breaks sit between the main tag and the heading.
        Assert.Matches("<main class=\"page\">\\s*<h3>Not Found</h3>", html);
        Assert.Contains("_framework/blazor.web.js", html);
    }
}
