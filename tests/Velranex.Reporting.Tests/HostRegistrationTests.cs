/*
 * Checks that the module's registration wires its six services and its menu, and that a page hides
 * itself and goes to the index when its host settings are missing. The registration test needs
 * only a ServiceCollection. The page test renders through ModuleTestContext against the client of
 * the shared ReportingServerFixture.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Velranex.Core.Views.Components.General;
using Velranex.Core.Views.Components.Menu;
using Velranex.Core.Views.Helpers.Menu;
using Velranex.Reporting.Implementation.Services;
using Velranex.Reporting.Interfaces;
using Velranex.Reporting.Views.Helpers;
using Velranex.Reporting.Views.Pages;

namespace Velranex.Reporting.Tests;

public class HostRegistrationTests(ReportingServerFixture server) : IClassFixture<ReportingServerFixture>
{
    [Fact]
    public async Task TheModuleRegistersItsServicesAndOneMenuGroupWithBothPagesInOrder()
    {
        ServiceCollection services = new();
        services.AddClinSysReporting();

        // Single fails both on a missing and on a doubled registration, so each interface must be
        // mapped exactly once, to the class listed at the same position.
        Assert.Equal(
            [typeof(ReportService), typeof(QueryConditionService), typeof(AdvancedQueryService), typeof(ReportTemplateService), typeof(QueryTargetConnectionService), typeof(PrecompiledReportTemplateService)],
            new[] { typeof(IReportService), typeof(IQueryConditionService), typeof(IAdvancedQueryService), typeof(IReportTemplateService), typeof(IQueryTargetConnectionService), typeof(IPrecompiledReportTemplateService) }
                .Select(t => services.Single(d => d.ServiceType == t).ImplementationType));

        // The menu factories sit in a static list; the test takes its last entry as the one added
        // by AddClinSysReporting above and runs it with the built provider.
        List<MenuElement> menu = await NavMenu.ModuleMenus.Last()(services.BuildServiceProvider());
        MenuGroup group = Assert.IsAssignableFrom<MenuGroup>(menu[0]);
        Assert.Equal("Reporting", group.GetName());
        // The items are sorted by OrderNumber before they are compared, so only their numbers
        // decide the expected order.
        List<MenuItem> items = menu.OfType<MenuItem>().OrderBy(i => i.OrderNumber).ToList();
        Assert.All(items, i => Assert.Equal(group.Identifier, i.GroupId));
        Assert.Equal(["Precompiled reporting", "Reporting"], items.Select(i => i.GetName()));
        Assert.Equal(["./precompiled-reporting", "./reporting"], items.Select(i => i.Href));
    }

    [Fact]
    public async Task APageWhoseSettingsAreMissingSendsTheUserToTheIndex()
    {
        await using ModuleTestContext shown = new(server.Client);
        Assert.Equal("Precompiled reporting", shown.Render<PrecompiledReporting>().FindComponent<ContentHeader>().Instance.HeaderText);
        Assert.Equal("http://localhost/", shown.Uri);

        // Dropping every key that contains PrecompiledReport removes the precompiled page's
        // operations from the configuration.
        Dictionary<string, string?> settings = ModuleTestContext.HostSettings
            .Where(s => !s.Key.Contains("PrecompiledReport")).ToDictionary();
        await using ModuleTestContext hidden = new(server.Client, settings);
        var page = hidden.Render<PrecompiledReporting>();
        Assert.False(page.HasComponent<ContentHeader>());
        Assert.Equal("http://localhost/index", hidden.Uri);
    }
}
