// Stand-in for the host application: loads the reporting module and serves the reporting server stand-in in the same process.
using Microsoft.AspNetCore.Authentication;
using MudBlazor.Services;
using Velranex.Core.Views.Helpers;
using Velranex.Host;
using Velranex.Host.Components;
using Velranex.Reporting.Views.Helpers;
using Velranex.Reporting.Views.Pages;
using Velranex.ReportingServer;

var builder = WebApplication.CreateBuilder(args);
// Serves the packages' and projects' static files (MudBlazor, Core) when run from the build output.
builder.WebHost.UseStaticWebAssets();

builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddMudServices();
builder.Services.AddVelranexCore();
builder.Services.AddClinSysReporting();
builder.Services.AddScoped(_ => new HttpClient { BaseAddress = new Uri(builder.Configuration["Reporting:BackendUrl"]!) });
builder.Services.AddAuthentication(DemoSignIn.SchemeName).AddScheme<AuthenticationSchemeOptions, DemoSignIn>(DemoSignIn.SchemeName, null);
builder.Services.AddAuthorization();
builder.Services.AddCascadingAuthenticationState();

var app = builder.Build();

app.UseAuthentication();
app.UseAuthorization();
app.UseAntiforgery();
app.MapStaticAssets();
app.MapReportingServer();
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(typeof(ReportingPage).Assembly);

app.Run();
