/*
 * End-to-end tests of the reporting query editor. Each test renders the page or the editor in a
 * ModuleTestContext bound to the shared server client and drives it as a user would, through
 * clicks, inputs and MudBlazor popovers and dialogs. The private helpers do that driving: Until
 * and Eventually retry assertions while loads finish, Find, Column and Button locate markup, Pick,
 * Choose and Offered work the popover lists, and Run starts a query and waits for its count and
 * first page. Saved queries stay on the server for the whole process, so their names carry a
 * random suffix.
 */
using System.Globalization;
using AngleSharp.Dom;
using Bunit;
using Bunit.Rendering;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using MudBlazor;
using Velranex.Core.Views.Components.General;
using Velranex.Reporting.Interfaces;
using Velranex.Reporting.Models.Common;
using Velranex.Reporting.Models.Query;
using Velranex.Reporting.Models.ReportTemplate;
using Velranex.Reporting.Views.Components.Columns;
using Velranex.Reporting.Views.Components.Datasources;
using Velranex.Reporting.Views.Components.Editors;
using Velranex.Reporting.Views.Components.QueryFilter;
using Velranex.Reporting.Views.Components.Result;
using Velranex.Reporting.Views.Pages;

namespace Velranex.Reporting.Tests;

/// <summary>The query editor's jobs, driven through the markup against the reporting server stand-in.</summary>
public class QueryEditorJobsTests(ReportingServerFixture server) : IClassFixture<ReportingServerFixture>
{
    /// <summary>
    /// One timeout is shared by all waiting helpers; a step that takes longer fails the test.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// bUnit's WaitForAssertion re-checks after each render of the component, so Until suits state
    /// that arrives with a re-render of that scope.
    /// </summary>
    private static void Until(IRenderedComponent<IComponent> cut, Action assertion) => cut.WaitForAssertion(assertion, Wait);

    /// <summary>Retries an assertion that reads what no render reports, such as the items of a list opened for it.</summary>
    private static void Eventually(Action assertion)
    {
        DateTime end = DateTime.UtcNow + Wait;
        while (true)
        {
            // Returns on the first passing try; an exception is caught only while time is left, so
            // after the deadline the last failure ends the test.
            try
            {
                assertion();
                return;
            }
            catch (Exception) when (DateTime.UtcNow < end)
            {
                // Polls every 50 ms until the deadline.
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>The first element of the selector, once it is rendered.</summary>
    private static IElement Find(IRenderedComponent<IComponent> scope, string selector)
    {
        // FindAll gives an empty list instead of throwing, so the wait relies on it and Find is
        // called only once a match exists.
        Until(scope, () => Assert.NotEmpty(scope.FindAll(selector)));
        return scope.Find(selector);
    }

    private static IRenderedComponent<TComponent> Rendered<TComponent>(IRenderedComponent<IComponent> scope) where TComponent : IComponent
    {
        Until(scope, () => Assert.True(scope.HasComponent<TComponent>()));
        return scope.FindComponent<TComponent>();
    }

    /// <summary>
    /// Buttons are found by their title attribute, and the first match in the scope is taken.
    /// </summary>
    private static IElement Button(IRenderedComponent<IComponent> scope, string title) => Find(scope, $"button[title='{title}']");

    /// <summary>The tree row of a column: the first in the scope, as a target's own columns come before its children's.</summary>
    private static IElement Column(IRenderedComponent<IComponent> scope, string label)
    {
        // The row is looked up anew on every call, because re-renders replace elements; the label
        // is matched against a p child's trimmed text, so an edited caption is found by its new
        // text.
        IElement? Row() => scope.FindAll("div.mud-treeview-item-content").FirstOrDefault(d => d.Children.Any(c => c.LocalName == "p" && c.TextContent.Trim() == label));
        Until(scope, () => Assert.NotNull(Row()));
        // The row is found once more after the wait rather than kept, so the returned element
        // belongs to the latest render.
        return Row()!;
    }

    /// <summary>Ticks a column; a box that a finished column load replaced in the meantime is found and ticked again.</summary>
    private static void Tick(IRenderedComponent<IComponent> scope, string label)
    {
        try
        {
            // Sends Value true rather than toggling, and blocks until the handler has finished.
            Column(scope, label).QuerySelector("input.mud-checkbox-input")!.ChangeAsync(new ChangeEventArgs { Value = true }).GetAwaiter().GetResult();
        }
        catch (UnknownEventHandlerIdException)
        {
            // bUnit throws UnknownEventHandlerIdException when the handler id of the box it found
            // no longer exists; the retry looks the row up again.
            Tick(scope, label);
        }
    }

    /// <summary>
    /// The sort button is the ml-2 button without a title, which sets it apart from titled buttons
    /// such as Edit in the same row.
    /// </summary>
    private static IElement SortButton(IRenderedComponent<IComponent> scope, string label) => Column(scope, label).QuerySelector("button.ml-2:not([title])")!;

    /// <summary>
    /// Only items inside an open popover count, so the lists of closed selects rendered earlier are
    /// ignored.
    /// </summary>
    private static List<IElement> Items(ModuleTestContext ctx) => ctx.Popovers.FindAll(".mud-popover-open .mud-list-item").ToList();

    private static void ClickItem(ModuleTestContext ctx, string item)
    {
        // MudBlazor renders list items in the popover provider, not inside the component, so the
        // wait runs on Popovers.
        Until(ctx.Popovers, () => Assert.Contains(Items(ctx), i => i.TextContent.Trim() == item));
        Items(ctx).First(i => i.TextContent.Trim() == item).Click();
    }

    /// <summary>Opens a MudSelect and clicks the item with that text in the popover.</summary>
    private static void Pick(ModuleTestContext ctx, IElement select, string item)
    {
        select.QuerySelector("div.mud-input-control")!.Click();
        ClickItem(ctx, item);
    }

    /// <summary>Types into an autocomplete and clicks the offered item.</summary>
    private static void Choose(ModuleTestContext ctx, IElement input, string text, string item)
    {
        input.Input(text);
        ClickItem(ctx, item);
    }

    /// <summary>The items a MudSelect offers (opened and closed again).</summary>
    private static List<string> Offered(ModuleTestContext ctx, IElement select)
    {
        select.QuerySelector("div.mud-input-control")!.Click();
        Until(ctx.Popovers, () => Assert.NotEmpty(Items(ctx)));
        List<string> items = Items(ctx).Select(i => i.TextContent.Trim()).ToList();
        // The second click closes the list again, so a later Pick opens a fresh popover instead of
        // reading this one.
        select.QuerySelector("div.mud-input-control")!.Click();
        return items;
    }

    /// <summary>Clicks Run and waits for the record count and the first page of the preview.</summary>
    private static List<List<string>> Run(IRenderedComponent<IComponent> page, int count)
    {
        Button(page, "Run query").Click();
        Until(page, () =>
        {
            // The preview shows at most 10 rows per page: with 12 records the first page holds 10,
            // with 8 records all 8.
            Assert.Contains($"Records:{count}", page.Markup);
            Assert.Equal(Math.Min(count, 10), page.FindAll("table tbody tr").Count);
        });
        return Rows(page);
    }

    private static List<List<string>> Rows(IRenderedComponent<IComponent> page) =>
        page.FindAll("table tbody tr").Select(tr => tr.QuerySelectorAll("td").Select(td => td.TextContent.Trim()).ToList()).ToList();

    private static List<string> Header(IRenderedComponent<IComponent> page) => page.FindAll("table thead th").Select(th => th.TextContent.Trim()).ToList();

    /// <summary>Adds a child data source under the n-th one and waits for its column selector.</summary>
    private static void AddChild(IRenderedComponent<IComponent> page, int source)
    {
        // Each data source has one ColumnSelector, so one more selector shows that the new source
        // has rendered.
        int count = page.FindComponents<ColumnSelector>().Count;
        Button(page.FindComponents<Datasource>()[source], "Add data source").Click();
        Until(page, () => Assert.Equal(count + 1, page.FindComponents<ColumnSelector>().Count));
    }

    /// <summary>Edits a column's caption: one field per language (EN, DE), then Ok.</summary>
    private static void Caption(IRenderedComponent<IComponent> page, string label, string en, string de)
    {
        Column(page, label).QuerySelector("button[title='Edit']")!.Click();
        // The row in edit mode is the one holding an Ok button; it is looked up again before each
        // use, since typing re-renders it.
        IElement? Editing() => page.FindAll("div.mud-treeview-item-content").FirstOrDefault(d => d.Children.Any(c => c.GetAttribute("title") == "Ok"));
        // The caption fields are told apart by their language adornment, EN or DE, and the boolean
        // input control of the row is skipped.
        IElement Field(string language) => Editing()!.QuerySelectorAll(".mud-input-control:not(.mud-input-control-boolean-input)")
            .First(f => f.QuerySelector(".mud-input-adornment")?.TextContent.Trim() == language).QuerySelector("input")!;
        Until(page, () => Assert.NotNull(Editing()));
        Field("EN").Input(en);
        Field("DE").Input(de);
        Editing()!.Children.First(c => c.GetAttribute("title") == "Ok").Click();
        // Waits until the row shows the new English text, the language the tests read the page in.
        Column(page, en);
    }

    private static IRenderedComponent<ReportingPage> Open(ModuleTestContext ctx)
    {
        var page = ctx.Render<ReportingPage>();
        // The page counts as ready once "Select all" is in the markup.
        Until(page, () => Assert.Contains("Select all", page.Markup));
        return page;
    }

    [Fact]
    public async Task DataSources_root_children_and_dynamic_template()
    {
        await using ModuleTestContext ctx = new(server.Client);
        var page = Open(ctx);
        // The first select of the first Datasource, which is the root's type select.
        IElement Root() => page.FindComponent<Datasource>().Find("div.mud-select");
        IElement NoFilter() => Find(Rendered<NoFilterComponent>(page), "div.mud-select");
        // Counts the Add buttons only in the root's own first tree row, so the buttons of child
        // sources do not count.
        int AddButtonsOfRoot() => page.FindComponent<Datasource>().Find("div.mud-treeview-item-content").QuerySelectorAll("button[title='Add data source']").Length;
        Assert.Equal(["Customer", "Order", "Survey"], Offered(ctx, Root()));

        // Changing the root clears its columns and its filter.
        Tick(page, "Name");
        Pick(ctx, NoFilter(), "AND");
        // The counter reads selected/maximum, here one ticked column out of 50.
        Until(page, () => Assert.Contains("(1/50)", page.Markup));
        Until(page, () => Assert.True(page.HasComponent<QueryOperationComponent>()));
        // Switching the root to Order drops the ticked column (0/50), shows Order's columns and
        // removes the AND group.
        Pick(ctx, Root(), "Order");
        Until(page, () =>
        {
            Assert.Contains("(0/50)", page.Markup);
            Assert.Contains("Order no.", page.FindComponent<ColumnSelector>().Markup);
            Assert.False(page.HasComponent<QueryOperationComponent>());
        });
        Pick(ctx, Root(), "Customer");
        // Back on Customer, the Customer since column shows that its columns have loaded.
        Column(page, "Customer since");

        // Each child takes a connection no sibling uses; with none left the add button goes.
        AddChild(page, 0);
        AddChild(page, 0);
        var sources = page.FindComponents<Datasource>();
        // The children take Orders and then Contacts, read from each child's inline connection
        // text.
        Assert.Equal(["Orders", "Contacts"], sources.Skip(1).Select(s => s.Find("div.mud-input-slot[style='display:inline']").TextContent.Trim()));
        // With both connections in use the root has no Add button left; removing Contacts,
        // sources[2], brings one back.
        Assert.Equal(0, AddButtonsOfRoot());
        Button(sources[2], "Remove data source").Click();
        Until(page, () => Assert.Equal(2, page.FindComponents<ColumnSelector>().Count));
        Assert.Equal(1, AddButtonsOfRoot());
        Button(page.FindComponents<Datasource>()[1], "Remove data source").Click();
        Until(page, () => Assert.Single(page.FindComponents<Datasource>()));

        // A dynamic type shows its template select; another template reloads columns and conditions.
        Pick(ctx, Root(), "Survey");
        // A dynamic type gets a second select in the root, for the template, and the first
        // template's columns include Score.
        Until(page, () => Assert.Equal(2, page.FindComponent<Datasource>().FindAll("div.mud-select[id]").Count));
        Column(page, "Score");
        // Eventually is used rather than Until, because the condition list is read from a popover
        // that no render of the page announces.
        Eventually(() => Assert.Equal(["AND", "OR", "Score at least"], Offered(ctx, NoFilter())));
        Pick(ctx, page.FindComponent<Datasource>().FindAll("div.mud-select[id]")[1], "2 - Delivery feedback");
        Column(page, "Carrier");
        // Template 2 replaces the columns rather than adding to them, so Score is gone.
        Assert.DoesNotContain("Score", page.FindComponent<ColumnSelector>().Markup);
        Eventually(() => Assert.Equal(["AND", "OR", "Delivered on time", "Carrier is"], Offered(ctx, NoFilter())));

        // A loaded query whose template the type no longer has takes the first template, the one shown.
        string stale = "Stale " + Guid.NewGuid().ToString("N")[..8];
        // The query is created directly through the service, with TemplateId 99, which Survey does
        // not have, and with no columns.
        await ctx.Services.GetRequiredService<IReportTemplateService>().Create(new ReportTemplate { Name = new() { ["en"] = stale }, Target = new MultiTarget { TypeName = "Survey", TemplateId = 99 }, ColumnList = new() });
        Button(page, "Load query").Click();
        Pick(ctx, Find(ctx.Dialogs, "div.mud-select"), stale);
        Until(ctx.Dialogs, () => Assert.Contains(stale, ctx.Dialogs.Markup));
        ctx.Dialogs.FindAll("button").First(b => b.TextContent.Trim() == "Ok").Click();
        // The loaded query does not keep 99: the editor's query now names template 1, the first
        // one.
        Until(page, () => Assert.Equal(1, page.FindComponent<SpreadSheetQueryEditor>().Instance.GetSpreadsheetQuery()!.Target.TemplateId));
    }

    [Fact]
    public async Task Columns_tick_select_sort_caption_and_the_limit_of_fifty()
    {
        await using ModuleTestContext ctx = new(server.Client);
        var page = Open(ctx);
        // The cities in the server's row order; in each row, r[2] is the city cell.
        string[] cities = ["Berlin", "Hamburg", "Vienna", "Zurich", "Munich", "Paris", "Graz", "Lyon"];
        Tick(page, "Name");
        Until(page, () => Assert.Contains("(1/50)", page.Markup));
        Tick(page, "Address");
        // Ticking Address selects its three leaves at once, so 1 + 3 = 4.
        Until(page, () => Assert.Contains("(4/50)", page.Markup));
        Assert.Equal(cities, Run(page, 8).Select(r => r[2]));

        // Sorting cycles none -> ascending -> descending -> none, on a nested column too.
        SortButton(page, "City name").Click();
        // The expected order uses ordinal comparison, and the result must match it.
        Assert.Equal(cities.Order(StringComparer.Ordinal), Run(page, 8).Select(r => r[2]));
        SortButton(page, "City name").Click();
        Assert.Equal(cities.OrderDescending(StringComparer.Ordinal), Run(page, 8).Select(r => r[2]));
        SortButton(page, "City name").Click();
        Assert.Equal(cities, Run(page, 8).Select(r => r[2]));
        SortButton(page, "Name").Click();
        SortButton(page, "Name").Click();
        // Name is clicked twice, ascending and then descending, so the last name in alphabetical
        // order comes first: Hazel Studios.
        Assert.Equal("Hazel Studios", Run(page, 8)[0][0]);

        // A caption in two languages: the preview shows the current one, the server answers both.
        Caption(page, "Name", "Customer name", "Kundenname");
        Run(page, 8);
        Assert.Equal("Customer name", Header(page)[0]);
        var editor = page.FindComponent<SpreadSheetQueryEditor>();
        // GetSpreadsheetDataset runs on the renderer's dispatcher through InvokeAsync; it asks for
        // one row from offset 0, and its header carries the German caption as well.
        Assert.Equal("Kundenname", (await editor.InvokeAsync(() => editor.Instance.GetSpreadsheetDataset(0, 1)))!.Header[0].Name!["de"]);

        // Select all per target: root 18, orders 10, surveys 5, their order 10, contacts 5 = 48; more is refused.
        AddChild(page, 0);
        AddChild(page, 0);
        AddChild(page, 1);
        AddChild(page, 2);
        AddChild(page, 3);
        var selectors = page.FindComponents<ColumnSelector>();
        // Select all on every selector except index 4 adds up to 48 of 50.
        foreach (int i in new[] { 0, 1, 2, 3, 5 })
        {
            Button(selectors[i], "Select all").Click();
        }
        Until(page, () => Assert.Contains("(48/50)", page.Markup));
        // Select all on selector 4 would go past 50, so it is refused as a whole: a warning opens
        // and the count stays at 48 instead of filling up to 50.
        Button(selectors[4], "Select all").Click();
        Until(ctx.Dialogs, () => Assert.Contains("At most 50 columns can be selected.", ctx.Dialogs.Markup));
        ctx.Dialogs.Find("button").Click();
        Assert.Contains("(48/50)", page.Markup);
        // Single ticks still fit, since 48 + 2 = 50; the third tick is refused and its box stays
        // unchecked.
        Tick(selectors[4], "Score");
        Tick(selectors[4], "Comment");
        Until(page, () => Assert.Contains("(50/50)", page.Markup));
        Tick(selectors[4], "Answered on");
        Until(ctx.Dialogs, () => Assert.Contains("At most 50 columns can be selected.", ctx.Dialogs.Markup));
        Assert.Contains("(50/50)", page.Markup);
        Assert.Equal("false", Column(selectors[4], "Answered on").QuerySelector("input")!.GetAttribute("aria-checked"));
        // Unselect all on selector 5 frees its five columns: 50 − 5 = 45.
        Button(selectors[5], "Unselect all").Click();
        Until(page, () => Assert.Contains("(45/50)", page.Markup));
    }

    [Fact]
    public async Task Filter_conditions_groups_parameters_and_child_targets()
    {
        await using ModuleTestContext ctx = new(server.Client);
        var page = Open(ctx);
        Tick(page, "Name");
        // Returns the i-th empty filter slot in markup order; filling a slot moves the later ones
        // down by one index.
        IElement NoFilter(int i = 0)
        {
            Until(page, () => Assert.True(page.FindComponents<NoFilterComponent>().Count > i));
            return Find(page.FindComponents<NoFilterComponent>()[i], "div.mud-select");
        }
        IRenderedComponent<QueryConditionComponent> Condition(int i = 0) => page.FindComponents<QueryConditionComponent>()[i];
        void Conditions(int count) => Until(page, () => Assert.Equal(count, page.FindComponents<QueryConditionComponent>().Count));

        // Operator and decimal: revenue >= 150000 are Cedar, Elm and Hazel; below it the other five.
        Pick(ctx, NoFilter(), "Revenue compared with an amount");
        Conditions(1);
        // Before an amount is typed, the revenue condition filters nothing and all 8 rows come
        // back.
        Assert.Equal(8, Run(page, 8).Count);
        Condition().Find("input[inputmode='numeric']").Input("150000");
        Assert.Equal(["Cedar Media", "Elm Logistics", "Hazel Studios"], Run(page, 3).Select(r => r[0]));
        Pick(ctx, Condition().Find("div.mud-select"), "LessThan");
        // With LessThan the same amount returns the other 5 of the 8.
        Run(page, 5);

        // A remote list of base data: the customers in Austria are Cedar and Grove.
        Button(Condition(), "Delete").Click();
        Conditions(0);
        Pick(ctx, NoFilter(), "Country is");
        Conditions(1);
        // Country is offers items loaded from the server, reached by typing Austria.
        Choose(ctx, Condition().Find("input"), "Austria", "Austria");
        Assert.Equal(["Cedar Media", "Grove Café"], Run(page, 2).Select(r => r[0]));

        // A child's own condition (boolean) filters its joined rows; Contact has no condition.
        AddChild(page, 0);
        Tick(page.FindComponents<ColumnSelector>()[1], "Order no.");
        // The root's filter now holds a condition, so the first empty slot belongs to the Orders
        // child.
        Pick(ctx, NoFilter(), "Paid is");
        Conditions(2);
        // Each customer stays one row and its joined orders fill one cell: with the box as it
        // starts, Cedar shows C-104, and unticked it shows its two other orders.
        Assert.Equal(["Cedar Media", "C-104"], Run(page, 2)[0]);
        Condition(1).Find("input.mud-checkbox-input").Change(false);
        Assert.Equal(["Cedar Media", "C-105, C-106"], Run(page, 2)[0]);
        Assert.DoesNotContain("No condition exists for this data source.", page.Markup);
        AddChild(page, 0);
        // Contacts, the third source, has no conditions to offer, and its filter says so.
        Until(page, () => Assert.Contains("No condition exists for this data source.", page.FindComponents<QueryFilterSelector>()[2].Markup));

        // A group: add a third element and remove it, reset an element, delete the empty group.
        Button(Condition(), "Delete").Click();
        Conditions(1);
        Pick(ctx, NoFilter(), "OR");
        Until(page, () => Assert.True(page.HasComponent<QueryOperationComponent>()));
        var group = page.FindComponent<QueryOperationComponent>();
        // An OR starts with two slots, and Add makes three.
        Button(group, "Add").Click();
        Until(page, () => Assert.Equal(3, page.FindComponents<NoFilterComponent>().Count));
        // Elements are labelled by position, and the third one is deleted.
        group.FindAll("div.mud-treeview-item-content").First(d => d.QuerySelector("p")?.TextContent.Trim() == "3").QuerySelector("button[title='Delete']")!.Click();
        Until(page, () => Assert.Equal(2, page.FindComponents<NoFilterComponent>().Count));
        // With two elements the per-element Delete buttons are gone and only one Delete remains.
        Until(page, () => Assert.Single(group.FindAll("button[title='Delete']")));
        Pick(ctx, NoFilter(), "Grade is");
        Conditions(2);
        // Deleting a condition inside the group resets its element to an empty slot instead of
        // removing it, so two slots remain.
        Button(Condition(), "Delete").Click();
        Until(page, () => Assert.Equal(2, page.FindComponents<NoFilterComponent>().Count));
        // The remaining Delete removes the whole group, and the query then returns all 8
        // customers.
        group.FindAll("button[title='Delete']").Single().Click();
        Until(page, () => Assert.False(page.HasComponent<QueryOperationComponent>()));
        Run(page, 8);

        // AND of a char and a local list: grade A and Active (Alder, Elm); then grade A and Dormant (Cedar).
        Pick(ctx, NoFilter(), "AND");
        Until(page, () => Assert.Equal(2, page.FindComponents<NoFilterComponent>().Count));
        // Both picks use slot 0: the first pick fills that slot, so the second element's slot
        // moves to index 0.
        Pick(ctx, NoFilter(0), "Grade is");
        Conditions(2);
        Pick(ctx, NoFilter(0), "Status is");
        Conditions(3);
        // Grade takes one character, typed as text.
        Condition(0).Find("input").Input("A");
        Assert.Equal(["Alder Tools", "Elm Logistics"], Run(page, 2).Select(r => r[0]));
        Choose(ctx, Condition(1).Find("input"), "Dor", "Dormant");
        Assert.Equal(["Cedar Media"], Run(page, 1).Select(r => r[0]));

        // AND of grade, a group with Active, an empty group, a picked date and a time picked east
        // of UTC; removing the grade moves each element up one place, each keeping its content.
        int NoFilters() => page.FindComponents<NoFilterComponent>().Count;
        // Deleting Status resets that element and leaves one empty slot, which then becomes an OR
        // holding Active and an empty slot.
        Button(Condition(1), "Delete").Click();
        Until(page, () => Assert.Equal(1, NoFilters()));
        Pick(ctx, NoFilter(0), "OR");
        Until(page, () => Assert.Equal(2, NoFilters()));
        Pick(ctx, NoFilter(0), "Active is");
        Conditions(3);
        // The outer AND, the first operation in markup order.
        var and = page.FindComponents<QueryOperationComponent>()[0];
        // Three Adds bring the AND to five elements, and the count of empty slots goes 2, 3, 4.
        for (int added = 2; added <= 4; added++)
        {
            Button(and, "Add").Click();
            Until(page, () => Assert.Equal(added, NoFilters()));
        }
        // Slot 1, the first added element, becomes an OR with two empty slots, so 1 + 2 + 2 = 5.
        Pick(ctx, NoFilter(1), "OR");
        Until(page, () => Assert.Equal(5, NoFilters()));
        // Slot 3 is the fourth element; once it is filled, the fifth element's slot becomes index
        // 3 for the next pick.
        Pick(ctx, NoFilter(3), "Customer since on or after");
        Conditions(4);
        Pick(ctx, NoFilter(3), "Opens at or before");
        Conditions(5);
        // The date condition and the time condition each render one date-time picker.
        Until(page, () => Assert.Equal(2, page.FindComponents<VelranexDateTimePicker>().Count));
        var pickers = page.FindComponents<VelranexDateTimePicker>();
        // The date is set through the picker's callbacks rather than its popup, and PickerClosed
        // is then raised as the popup would.
        await pickers[0].InvokeAsync(async () =>
        {
            await pickers[0].Instance.DateValueChanged.InvokeAsync(new DateTime(2019, 7, 15));
            await pickers[0].Instance.PickerClosed.InvokeAsync();
        });
        // On Unix-like systems .NET reads the local zone from TZ, and ClearCachedData makes
        // TimeZoneInfo.Local pick up the change. At UTC+9, 00:30 local time is 15:30 UTC of the
        // day before, so any conversion would cross midnight.
        string? zone = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
        TimeZoneInfo.ClearCachedData();
        try
        {
            await pickers[1].InvokeAsync(async () =>
            {
                await pickers[1].Instance.TimeValueChanged.InvokeAsync(new TimeSpan(0, 30, 0));
                await pickers[1].Instance.PickerClosed.InvokeAsync();
            });
        }
        finally
        {
            // TZ is restored in finally, so later tests run in the machine's own zone.
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }
        // Deletes element 1, Grade, and the remaining elements move up one place.
        and.FindAll("div.mud-treeview-item-content").First(d => d.QuerySelector("p")?.TextContent.Trim() == "1").QuerySelector("button[title='Delete']")!.Click();
        Conditions(4);
        Until(page, () => Assert.Equal(3, NoFilters()));
        pickers = page.FindComponents<VelranexDateTimePicker>();
        // After the shift the pickers still hold 2019-07-15 and 00:30, so the time kept its local
        // value.
        Assert.Equal(new DateTime(2019, 7, 15), pickers[0].Instance.DateValue);
        Assert.Equal(new TimeSpan(0, 30, 0), pickers[1].Instance.TimeValue);
    }

    [Fact]
    public async Task Run_counts_formats_pages_and_checks_the_required_output()
    {
        await using ModuleTestContext ctx = new(server.Client);
        // The editor is rendered alone, outside the page, with a required output: an Order data
        // source that shows its Number column.
        var editor = ctx.Render<SpreadSheetQueryEditor>(p => p
            .Add(e => e.Header, "Query")
            .Add(e => e.RequiredOutputTypeAndColumns, [new RequiredOutputTypeAndColumns { RequiredTypeName = "Order", RequiredColumnNames = ["Number"] }]));
        Tick(editor, "Category");
        Tick(editor, "Customer since");
        Tick(editor, "Tags");
        Until(editor, () => Assert.Contains("(3/50)", editor.Markup));

        // Without an Order target holding Number, Run warns and counts nothing.
        Button(editor, "Run query").Click();
        Until(ctx.Dialogs, () => Assert.Contains("Invalid query", ctx.Dialogs.Markup));
        string warning = ctx.Dialogs.Find(".mud-dialog").TextContent;
        Assert.Contains("The query must output these data sources with at least one of their columns:", warning);
        // The requirement names the type Order, while the warning shows the data source as Orders.
        Assert.Contains("Orders (Number)", warning);
        // Nothing was queried, so no record count appears in the markup.
        Assert.DoesNotContain("Records:", editor.Markup);
        ctx.Dialogs.Find("button").Click();

        // Localized strings, dates and arrays (of dates too) are formatted.
        AddChild(editor, 0);
        Tick(editor.FindComponents<ColumnSelector>()[1], "Order no.");
        Tick(editor.FindComponents<ColumnSelector>()[1], "Order date");
        Until(editor, () => Assert.Contains("(5/50)", editor.Markup));
        // Dates are formatted as short dates of the current culture, so the expected text is built
        // the same way.
        string Date(int y, int m, int d) => new DateTime(y, m, d).ToString("d", CultureInfo.CurrentCulture);
        // Each row is one customer: the tags array becomes "tools, b2b", and the orders and their
        // dates are each joined into one cell.
        Assert.Equal(["Retail", Date(2019, 4, 12), "tools, b2b", "A-101, A-102", $"{Date(2024, 1, 10)}, {Date(2024, 3, 5)}"], Run(editor, 8)[0]);
        Assert.Equal(["Category", "Customer since", "Tags", "Order no.", "Order date"], Header(editor));

        // Paging through the twelve orders.
        Button(editor.FindComponents<Datasource>()[1], "Remove data source").Click();
        Until(editor, () => Assert.Single(editor.FindComponents<ColumnSelector>()));
        Pick(ctx, editor.FindComponent<Datasource>().Find("div.mud-select"), "Order");
        Tick(editor.FindComponent<ColumnSelector>(), "Order no.");
        // With twelve orders the first page holds 10, starting with A-101.
        Assert.Equal("A-101", Run(editor, 12)[0][0]);
        Find(editor, "button[aria-label='Next page']").Click();
        Until(editor, () => Assert.Equal(["D-111", "B-112"], Rows(editor).Select(r => r[0])));
        // The pager reads 11-12 / 12 on the second page.
        Assert.Contains("11-12 / 12", editor.Markup);
        IElement pageSize = editor.FindComponent<MudTablePager>().Find("div.mud-select");
        Assert.Equal(["10", "25", "50", "100"], Offered(ctx, pageSize));
        Pick(ctx, pageSize, "25");
        // With 25 rows per page, all 12 fit on one page.
        Until(editor, () => Assert.Equal(12, Rows(editor).Count));

        // Without a total row count the table still pages on.
        var table = ctx.Render<SpreadsheetTable>(p => p.Add(t => t.DatasetUpdater, (offset, limit) => editor.Instance.GetSpreadsheetDataset(offset, limit)));
        Until(table, () => Assert.Equal(10, Rows(table).Count));
        Find(table, "button[aria-label='Next page']").Click();
        Until(table, () => Assert.Equal(["D-111", "B-112"], Rows(table).Select(r => r[0])));
    }

    [Fact]
    public async Task Templates_save_as_save_new_load_and_delete()
    {
        await using ModuleTestContext ctx = new(server.Client);
        var page = Open(ctx);
        // The random suffix keeps this test's saved queries apart from those that other tests save
        // on the same server.
        string name = "Jobs " + Guid.NewGuid().ToString("N")[..8];
        // The title reads Reporting* for an unsaved query and Reporting(name) once the query is
        // saved or loaded.
        string Title() => page.Find(".mud-theme-primary").TextContent;
        // Save query and Delete query are disabled while the query has no saved template.
        bool Disabled(string title) => Button(page, title).HasAttribute("disabled");
        void Dialog<TDialog>() where TDialog : IComponent => Until(ctx.Dialogs, () => Assert.True(ctx.Dialogs.HasComponent<TDialog>()));
        void Answer(string text, string button)
        {
            Until(ctx.Dialogs, () => Assert.Contains(text, ctx.Dialogs.Markup));
            ctx.Dialogs.FindAll("button").First(b => b.TextContent.Trim() == button).Click();
        }
        Assert.Equal("Reporting*", Title());
        Assert.True(Disabled("Save query"));

        // A query with a child, a caption, a sort and a filter: the active customers by name descending.
        Tick(page, "Name");
        Caption(page, "Name", "Customer name", "Kundenname");
        SortButton(page, "Customer name").Click();
        // The second click makes the sort descending.
        SortButton(page, "Customer name").Click();
        AddChild(page, 0);
        Tick(page.FindComponents<ColumnSelector>()[1], "Order no.");
        Pick(ctx, Find(Rendered<NoFilterComponent>(page), "div.mud-select"), "Active is");
        Until(page, () => Assert.Contains("(2/50)", page.Markup));

        // Save as needs a name.
        Button(page, "Save query as").Click();
        Dialog<SaveTemplateDialog>();
        Answer("Description", "Save");
        Assert.True(ctx.Dialogs.HasComponent<SaveTemplateDialog>());
        // Saving with an empty name keeps the dialog open and marks the required field invalid.
        Assert.Equal("true", ctx.Dialogs.Find("input[required]").GetAttribute("aria-invalid"));
        ctx.Dialogs.Find("input[required]").Input(name);
        Answer("Description", "Save");
        Until(page, () => Assert.Equal($"Reporting({name})", Title()));
        Assert.False(ctx.Dialogs.HasComponent<SaveTemplateDialog>());
        Assert.False(Disabled("Save query") || Disabled("Delete query"));

        // Save updates it, here under a new name.
        Button(page, "Save query").Click();
        // Save opens the same dialog, filled with the current name.
        Until(ctx.Dialogs, () => Assert.Equal(name, ctx.Dialogs.Find("input[required]").GetAttribute("value")));
        ctx.Dialogs.Find("input[required]").Input(name + " v2");
        Answer("Description", "Save");
        Until(page, () => Assert.Equal($"Reporting({name} v2)", Title()));

        // New asks first and starts an unsaved query.
        Button(page, "New query").Click();
        Answer("Discard the current query and start a new one?", "Yes");
        Until(page, () => Assert.Equal("Reporting*", Title()));
        Until(page, () => Assert.Contains("(0/50)", page.Markup));
        Assert.Single(page.FindComponents<Datasource>());

        // Load lists the saved queries and brings back sources, columns, caption, sort and filter.
        Button(page, "Load query").Click();
        Dialog<LoadTemplateDialog>();
        List<string> saved = Offered(ctx, Find(ctx.Dialogs, "div.mud-select"));
        // Save updated the template in place: the list holds the v2 name and no longer the first
        // one.
        Assert.Contains(name + " v2", saved);
        Assert.DoesNotContain(name, saved);
        Pick(ctx, ctx.Dialogs.Find("div.mud-select"), name + " v2");
        Answer(name + " v2", "Ok");
        Until(page, () =>
        {
            Assert.Equal($"Reporting({name} v2)", Title());
            Assert.Contains("(2/50)", page.Markup);
            Assert.Equal(2, page.FindComponents<Datasource>().Count);
            Assert.Contains("Active is", page.FindComponent<QueryConditionComponent>().Markup);
        });
        // Six active customers, sorted by name descending, so Hazel Studios comes first with its
        // order H-110.
        Assert.Equal(["Hazel Studios", "H-110"], Run(page, 6)[0]);
        // The caption came back with the loaded query.
        Assert.Equal(["Customer name", "Order no."], Header(page));

        // Delete asks first; the query is gone and the editor no longer presents it as saved.
        Button(page, "Delete query").Click();
        Answer($"Delete the query \"{name} v2\"?", "Yes");
        Until(page, () => Assert.Equal("Reporting*", Title()));
        Assert.True(Disabled("Save query") && Disabled("Delete query"));
        Button(page, "Load query").Click();
        Dialog<LoadTemplateDialog>();
        // StartsWith covers both names the query had.
        Assert.DoesNotContain(ctx.Dialogs.FindComponent<LoadTemplateDialog>().Instance.SavedTemplates, t => t.Name!["en"].StartsWith(name));
    }

    [Fact]
    public async Task Export_downloads_the_rows_of_the_reported_query()
    {
        await using ModuleTestContext ctx = new(server.Client);
        MemoryStream file = new();
        List<object?> arguments = [];
        // The handler matches every void JS call but counts only downloadFile as handled, and it
        // captures the arguments and stream of the first such call alone.
        ctx.JSInterop.SetupVoid(invocation =>
        {
            if (invocation.Identifier == "velranexCore.downloadFile" && arguments.Count == 0)
            {
                // The stream is disposed once the call returns, so it is read here.
                arguments.AddRange(invocation.Arguments);
                ((DotNetStreamReference)invocation.Arguments[0]!).Stream.CopyTo(file);
            }
            return invocation.Identifier == "velranexCore.downloadFile";
        }).SetVoidResult();
        var page = Open(ctx);
        // The export button, class ma-2, is absent while no column is selected.
        Assert.Empty(page.FindAll("button.ma-2"));

        Tick(page, "Name");
        Tick(page, "Category");
        AddChild(page, 0);
        Tick(page.FindComponents<ColumnSelector>()[1], "Order no.");
        // After the ticks exactly one export button shows.
        Until(page, () => Assert.Single(page.FindAll("button.ma-2")));
        List<List<string>> preview = Run(page, 8);

        page.Find("button.ma-2").Click();
        Until(page, () => Assert.True(file.Length > 0));
        // The arguments are the stream, a file name stamped with date and time, and the xlsx
        // content type.
        Assert.Matches(@"^Report_\d{8}_\d{6}\.xlsx$", (string)arguments[1]!);
        Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", arguments[2]);
        file.Position = 0;
        using XLWorkbook book = new(file);
        IXLWorksheet sheet = book.Worksheet(1);
        // Row 1 is the header and rows 2 to 9 are the eight customers, so 9 rows are used.
        Assert.Equal(9, sheet.LastRowUsed()!.RowNumber());
        Assert.Equal(Header(page), sheet.Row(1).Cells(1, 3).Select(c => c.GetString()));
        // Each exported cell, read as text, matches the preview cell for cell across the three
        // columns.
        Assert.Equal(preview, Enumerable.Range(2, 8).Select(r => sheet.Row(r).Cells(1, 3).Select(c => c.GetString()).ToList()));
    }
}
