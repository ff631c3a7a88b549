/*
 * Shared by the "chart site" test collection. Setup starts a node server on a free port and polls
 * its chart page until it answers, then hosts the program on Kestrel with ChartSiteUrl set to that
 * server, then launches a headless browser. Teardown disposes the browser and host, then kills
 * node.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Mvc.Testing;
using PuppeteerSharp;

namespace ObriVan.Tests;

/// <summary>
/// Starts the chart-site stand-in (stubs/plot-qmdj) on a free loopback port, the program on Kestrel
/// with ChartSiteUrl pointed at it, and one Chromium that the tests drive as a user would.
/// </summary>
public sealed class ChartSiteFixture : IAsyncLifetime
{
    private Process standIn;
    private WebApplicationFactory<Program> factory;
    public string ChartSiteUrl { get; private set; }
    public string AppUrl { get; private set; }
    public IBrowser Browser { get; private set; }
    public IServiceProvider Services => factory.Services;

    public async Task InitializeAsync()
    {
        // Five levels up from the test output folder
        // (tests/ObriVan.Tests/bin/<configuration>/<framework>) is the repository root.
        var root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
        var port = FreePort();
        standIn = Process.Start(new ProcessStartInfo("node", Path.Combine(root, "stubs/plot-qmdj/server.js"))
        {
            Environment = { ["PORT"] = port.ToString() },
            RedirectStandardOutput = true,
        });
        ChartSiteUrl = $"http://127.0.0.1:{port}/tools/plot-qmdj";
        using var http = new HttpClient();
        // Fifty retries 100 ms apart; a refused connection or an error status both throw
        // HttpRequestException, and the 51st failure escapes the filter.
        for (var i = 0; ; i++)
        {
            try { (await http.GetAsync(ChartSiteUrl)).EnsureSuccessStatusCode(); break; }
            catch (HttpRequestException) when (i < 50) { await Task.Delay(100); }
        }

        factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseSetting("ChartSiteUrl", ChartSiteUrl));
        factory.UseKestrel(options => options.Listen(IPAddress.Loopback, 0));
        factory.StartServer();
        AppUrl = factory.ClientOptions.BaseAddress.ToString();

        Environment.SetEnvironmentVariable("PUPPETEER_EXECUTABLE_PATH", "/usr/bin/chromium");
        Environment.SetEnvironmentVariable("PUPPETEER_DANGEROUS_NO_SANDBOX", "true");
        Browser = await Puppeteer.LaunchAsync(new LaunchOptions { Headless = true });
    }

    public async Task DisposeAsync()
    {
        await Browser.DisposeAsync();
        await factory.DisposeAsync();
        standIn.Kill();
        standIn.Dispose();
    }

    /// <summary>
    /// Port 0 makes the OS choose a free loopback port, which is read back and released.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

[CollectionDefinition("chart site")]
public class ChartSiteCollection : ICollectionFixture<ChartSiteFixture> { }
