/*
 * Resolves the image recognition service from the shared chart-site fixture, has it analyze the
 * frame for one fixed date and zone, and expects one exact result string.
 */
using Microsoft.Extensions.DependencyInjection;
using ObriVan.Services;

namespace ObriVan.Tests;

[Collection("chart site")]
public class ImageRecognitionServiceTests(ChartSiteFixture site)
{
    [Fact]
    public async Task CapturesAndDecodesTheGridOfAPlottedChart()
    {
        using var scope = site.Services.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<ImageRecognitionService>();

        var result = await service.AnalyzeChartAsync($"{site.ChartSiteUrl}/frame?year=2026&month=2&day=8&hour=9&min=0&zone=8");

        Assert.Equal("Analysis Complete: Result found at X,Y", result);
    }
}
