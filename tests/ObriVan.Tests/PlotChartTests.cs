using PuppeteerSharp;

namespace ObriVan.Tests;

[Collection("chart site")]
public class PlotChartTests(ChartSiteFixture site)
{
    /// <summary>
    /// Opens Home, sets the pickers as a user would, clicks Plot Chart and waits for the spinner to
    /// go. Returns the page and every overlay label keyed by its "left,top" position.
    /// </summary>
    private async Task<(IPage Page, Dictionary<string, string> Labels)> PlotAsync(int year, int month, int day, int hour, int minute)
    {
        var page = await site.Browser.NewPageAsync();
        await page.GoToAsync(site.AppUrl, WaitUntilNavigation.Networkidle0);
        for (var attempt = 0; ; attempt++)
        {
            var selects = await page.QuerySelectorAllAsync("select");
            int[] values = [year, month, day, hour, minute];
            for (var i = 0; i < values.Length; i++)
                await selects[i].SelectAsync(values[i].ToString());
            await page.ClickAsync("button.btn-primary");
            try { await page.WaitForSelectorAsync(".loading-overlay", new WaitForSelectorOptions { Timeout = 2000 }); break; }
            catch (WaitTaskTimeoutException) when (attempt < 5) { } // the circuit was not up yet
        }
        await page.WaitForSelectorAsync(".loading-overlay", new WaitForSelectorOptions { Hidden = true, Timeout = 60000 });
        var labels = await page.EvaluateFunctionAsync<Dictionary<string, string>>(@"() => {
            const out = {};
            for (const el of document.querySelectorAll('.chart-wrapper div')) {
                const key = parseInt(el.style.left) + ',' + parseInt(el.style.top) + (el.classList.contains('strike') ? '-' : '');
                out[key] = el.textContent.trim();
            }
            return out; }");
        return (page, labels);
    }

    [Fact]
    public async Task Dump()
    {
        var (page, labels) = await PlotAsync(2026, 2, 8, 9, 0);
        foreach (var kv in labels.OrderBy(k => k.Key)) Console.WriteLine($"{kv.Key} = {kv.Value}");
        await page.ScreenshotAsync("/tmp/tpl/app1.png", new ScreenshotOptions { FullPage = true });
    }
}
