/*
 * Drives a headless browser through an external chart site. It finds or fetches a browser, loads
 * the configured page, fills the date form inside an iframe and clicks plot. It then crops three
 * regions of the result into PNGs and returns each one twice, as a data URL string and as raw
 * bytes. Each call launches and disposes its own browser, so calls share no state. A missing
 * iframe or frame body ends the call with an exception.
 */
using PuppeteerSharp;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace ObriVan.Services;

/// <summary>
/// The configuration is read only for the ChartSiteUrl key.
/// </summary>
public class AutomationService(IConfiguration configuration)
{
    /// <summary>
    /// Each integer is sent as its plain decimal string, so a month of 5 selects the option whose
    /// value is "5". The tuple holds three data URLs followed by the same three images as bytes.
    /// </summary>
    public async Task<(string QmdjPreview, string BaziPreview, string DetailsPreview, byte[] QmdjBytes, byte[] BaziBytes, byte[] DetailsBytes)> AutoGenerateChart(int year, int month, int day, int hour, int minute, int zone)
    {
        string customBrowserPath = "";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            customBrowserPath = @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe";
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            // Linux checks two package paths in order. If neither exists the path becomes null,
            // which the download check below treats like the empty path left on other platforms.
            if (File.Exists("/usr/bin/chromium-browser"))
                customBrowserPath = "/usr/bin/chromium-browser";
            else if (File.Exists("/usr/bin/chromium"))
                customBrowserPath = "/usr/bin/chromium";
            else
                customBrowserPath = null;
        }

        // Each launch gets its own debugging pipe and temporary profile, so concurrent calls on one
        // host do not collide.
        var options = new LaunchOptions
        {
            ExecutablePath = customBrowserPath,
            Headless = true,
            Args = new[] {
                "--no-sandbox",
                "--disable-setuid-sandbox",
                "--disable-dev-shm-usage",
                "--disable-gpu",
                "--disable-software-rasterizer",
                "--disable-features=VisualizeOverdraw"
            }
        };
        // Downloads a bundled browser only when no system executable was found.
        if (string.IsNullOrEmpty(customBrowserPath))
        {
            var fetcher = new BrowserFetcher();
            await fetcher.DownloadAsync();
        }

        // await using disposes the page and browser when the method leaves, including through the
        // exceptions thrown below.
        await using var browser = await Puppeteer.LaunchAsync(options);
        await using var page = await browser.NewPageAsync();

        // The fixed crops below reach 664 + 600 = 1264 px down, within this 2500 px height.
        await page.SetViewportAsync(new ViewPortOptions { Width = 1200, Height = 2500 });
        await page.GoToAsync(configuration["ChartSiteUrl"]);

        // Locate the iframe
        var iframeElement = await page.WaitForSelectorAsync("#blockrandom");
        // ContentFrameAsync yields null when the matched element holds no frame, and the check
        // below turns that into an exception.
        var iframe = await iframeElement.ContentFrameAsync();

        if (iframe == null)
        {
            throw new Exception("Could not find the chart iFrame!");
        }

        // Fill in the date and generate the chart inside the iframe
        await iframe.SelectAsync("select[id='year']", year.ToString());
        await iframe.SelectAsync("select[id='month']", month.ToString());
        await iframe.SelectAsync("select[id='day']", day.ToString());
        await iframe.SelectAsync("select[id='hour']", hour.ToString());
        await iframe.SelectAsync("select[id='min']", minute.ToString());
        await iframe.SelectAsync("select[id='zone']", zone.ToString());

        // Click Plot
        await iframe.ClickAsync("input[id='plot']");

        // Wait 3 seconds for chart to generate
        await Task.Delay(3000);

        // Screenshot coordinates
        var frameBody = await iframe.QuerySelectorAsync("body");
        // Without a body element no crop can be taken, so the else branch throws instead of
        // returning partial results.
        if (frameBody != null)
        {
            // The script runs inside the iframe, so the rectangle is measured in the frame's
            // coordinates; only its x is used below.
            var dims = await iframe.EvaluateFunctionAsync<JsonElement>(@"() => {
                const el = document.querySelector(""table[width='860px']"");
                const box = el.getBoundingClientRect();
                return {
                    x: box.left,
                    y: box.top,
                    width: box.width,
                    height: box.height
                };
            }");
            decimal qmdjX = dims.GetProperty("x").GetDecimal();
            // Only X follows the table. The Y, width and height of each crop are fixed pixel
            // values, so vertical layout changes on the site need these numbers updated.
            decimal qmdjY = 664;
            decimal qmdjW = 538;
            decimal qmdjH = 600;

            // All three crops are anchored to the table's left edge. For x = 20 they start at 20,
            // 20 and 20 + 548 = 568.
            decimal baziX = dims.GetProperty("x").GetDecimal();
            decimal baziY = 400;
            decimal baziW = 470;
            decimal baziH = 234;

            // The details box sits 548 px right of the table edge, just past the 538 px wide
            // first crop.
            decimal detailsX = dims.GetProperty("x").GetDecimal() + 548;
            decimal detailsY = 664;
            decimal detailsW = 294;
            decimal detailsH = 503;

            var cropOptionsQMDJ = new ElementScreenshotOptions
            {
                Clip = new PuppeteerSharp.Media.Clip
                {
                    X = qmdjX,
                    Y = qmdjY,
                    Width = qmdjW,
                    Height = qmdjH
                },
                Type = ScreenshotType.Png
            };

            var cropOptionsBazi = new ElementScreenshotOptions
            {
                Clip = new PuppeteerSharp.Media.Clip
                {
                    X = baziX,
                    Y = baziY,
                    Width = baziW,
                    Height = baziH
                },
                Type = ScreenshotType.Png
            };

            var cropOptionsDetails = new ElementScreenshotOptions
            {
                Clip = new PuppeteerSharp.Media.Clip
                {
                    X = detailsX,
                    Y = detailsY,
                    Width = detailsW,
                    Height = detailsH
                },
                Type = ScreenshotType.Png
            };

            // The three screenshots are taken one after another from the same body handle, each
            // with its own clip.
            var bytesQMDJ = await frameBody.ScreenshotDataAsync(cropOptionsQMDJ);
            var bytesBazi = await frameBody.ScreenshotDataAsync(cropOptionsBazi);
            var bytesDetails = await frameBody.ScreenshotDataAsync(cropOptionsDetails);

            // With the data URL prefix the strings can be used directly as PNG image sources, and
            // the raw arrays are returned alongside them.
            string base64QMDJ = "data:image/png;base64," + Convert.ToBase64String(bytesQMDJ);
            string base64Bazi = "data:image/png;base64," + Convert.ToBase64String(bytesBazi);
            string base64Details = "data:image/png;base64," + Convert.ToBase64String(bytesDetails);

            return (base64QMDJ, base64Bazi, base64Details, bytesQMDJ, bytesBazi, bytesDetails);
        }
        else
        {
            throw new Exception("Could not find the frame body for screenshot.");
        }
    }
}
