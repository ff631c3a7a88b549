using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Util;
using PuppeteerSharp;


namespace ObriVan.Services;

/// <summary>
/// Captures one chart element from a page and decodes it for image analysis.
/// </summary>
public class ImageRecognitionService
{
    public async Task<string> AnalyzeChartAsync(string targetUrl)
    {
        // 1. Launch invisible browser
        var launchOptions = new LaunchOptions { Headless = true };
        // Browser and page are disposed synchronously on return, so the element screenshot must
        // finish before leaving the method.
        using var browser = await Puppeteer.LaunchAsync(launchOptions);
        using var page = await browser.NewPageAsync();

        await page.GoToAsync(targetUrl);

        // 2. Grab ONLY the chart element (cropping out ads!)
        // Make sure this CSS class exists on the target site
        var chartElement = await page.WaitForSelectorAsync(".qmdj-grid");

        // 3. Take screenshot of the element in memory
        var imageBytes = await chartElement.ScreenshotDataAsync();

        // 4. Convert to Emgu.CV Mat
        using var matImage = new Mat();
        // Decoding loads the PNG into a colour Mat; the returned text is fixed and does not yet
        // depend on the image.
        CvInvoke.Imdecode(imageBytes, ImreadModes.ColorRgb, matImage);

        return "Analysis Complete: Result found at X,Y";
    }
}
