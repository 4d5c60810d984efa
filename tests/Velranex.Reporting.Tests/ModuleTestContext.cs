using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;
using Velranex.Core.Views.Components.EventManager;
using Velranex.Core.Views.Helpers;
using Velranex.Reporting.Views.Helpers;

// The module registers its menu and models in static lists: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Velranex.Reporting.Tests;

/// <summary>
/// A bUnit context registered as the host registers the module: MudBlazor, the Core services, the
/// module and an HttpClient of the reporting server; one EventManager cascades, as the layout does.
/// </summary>
public class ModuleTestContext : BunitContext
{
    public static readonly Dictionary<string, string?> HostSettings = new()
    {
        ["Languages:0"] = "en",
        ["Languages:1"] = "de",
        ["UiSettings:ReportingUiSettingsModel:QueryEditor:Operations:0"] = "Load",
        ["UiSettings:ReportingUiSettingsModel:QueryEditor:Operations:1"] = "Save",
        ["UiSettings:ReportingUiSettingsModel:QueryEditor:Operations:2"] = "Delete",
        ["UiSettings:ReportingUiSettingsModel:QueryEditor:Operations:3"] = "Launch",
        ["UiSettings:ReportingUiSettingsModel:PrecompiledReport:Operations:0"] = "Launch",
    };

    public ModuleTestContext(HttpClient client, Dictionary<string, string?>? settings = null)
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(settings ?? HostSettings).Build());
        Services.AddMudServices();
        Services.AddVelranexCore();
        Services.AddClinSysReporting();
        Services.AddSingleton(client);
        RenderTree.Add<CascadingValue<EventManager>>(p => p.Add(c => c.Value, new EventManager()));
        Popovers = Render<MudPopoverProvider>();
        Dialogs = Render<MudDialogProvider>();
    }

    public IRenderedComponent<MudPopoverProvider> Popovers { get; }

    /// <summary>The dialogs and message boxes the module opens.</summary>
    public IRenderedComponent<MudDialogProvider> Dialogs { get; }

    public string Uri => Services.GetRequiredService<NavigationManager>().Uri;
}
