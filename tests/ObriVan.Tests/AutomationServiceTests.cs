/*
 * Runs two chart generations concurrently on services from one DI scope and checks that both
 * results' three byte arrays are PNGs and that the two charts differ.
 */
using Microsoft.Extensions.DependencyInjection;
using ObriVan.Services;

namespace ObriVan.Tests;

[Collection("chart site")]
public class AutomationServiceTests(ChartSiteFixture site)
{
    [Fact]
    public async Task TwoChartsAtOnceBothReturnTheirThreeCrops()
    {
        using var scope = site.Services.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<AutomationService>();

        var charts = await Task.WhenAll(service.AutoGenerateChart(2026, 2, 8, 9, 0, 8), service.AutoGenerateChart(2026, 7, 15, 14, 30, 8));

        // The first four bytes of the PNG file signature.
        byte[] png = [0x89, (byte)'P', (byte)'N', (byte)'G'];
        foreach (var chart in charts)
            Assert.All(new[] { chart.QmdjBytes, chart.BaziBytes, chart.DetailsBytes }, bytes => Assert.Equal(png, bytes[..4]));
        Assert.NotEqual(charts[0].QmdjBytes, charts[1].QmdjBytes);
    }
}
