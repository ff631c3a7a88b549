/*
 * Registers interactive server-rendered Razor components and two scoped services, which gives each
 * DI scope its own instances, then maps static assets and serves App as the root component.
 */
using ObriVan.Components;
using ObriVan.Services;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddRazorComponents()
    .AddInteractiveServerComponents();
builder.Services.AddScoped<AutomationService>();
builder.Services.AddScoped<ImageRecognitionService>();

var app = builder.Build();

app.UseStatusCodePagesWithReExecute("/not-found", createScopeForStatusCodePages: true);
app.UseAntiforgery();

app.MapStaticAssets();
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode();

app.Run();

public partial class Program { }
