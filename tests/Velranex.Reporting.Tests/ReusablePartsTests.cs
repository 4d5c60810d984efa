/*
 * Tests reporting UI components with bUnit against one shared reporting server. Each test builds a
 * ModuleTestContext on the server's client, renders a component and drives it through DOM events
 * and popover list items. It then checks the values sent to callbacks, the inputs rendered, the
 * query results or the exported workbook. Dropdown and autocomplete lists render into ctx.Popovers
 * rather than the component's own markup, so item lookups and waits go there.
 */
using AngleSharp.Dom;
using Bunit;
using ClosedXML.Excel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using MudBlazor;
using Velranex.Core.Models.General.BaseClasses;
using Velranex.Core.Models.Technical.Query;
using Velranex.Core.Shared.General;
using Velranex.Core.Views.Components.General.DynamicInput;
using Velranex.Reporting.Interfaces;
using Velranex.Reporting.Models.PrecompiledReportTemplate;
using Velranex.Reporting.Models.Query;
using Velranex.Reporting.Models.Query.QueryTargetConnection;
using Velranex.Reporting.Models.Reporting;
using Velranex.Reporting.Views.Components.Datasources;
using Velranex.Reporting.Views.Components.Editors;
using Velranex.Reporting.Views.Components.Templates;
using Velranex.Reporting.Views.Pages;

namespace Velranex.Reporting.Tests;

/// <summary>
/// IClassFixture shares one ReportingServerFixture instance across every test in this class.
/// </summary>
public class ReusablePartsTests(ReportingServerFixture server) : IClassFixture<ReportingServerFixture>
{
    /// <summary>
    /// Upper bound for each WaitForAssertion poll, used wherever the UI updates asynchronously.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Single throws when no button or more than one button has this trimmed text, so a missing or
    /// duplicated label fails the test here.
    /// </summary>
    private static IElement Button(IRenderedComponent<PrecompiledReporting> page, string text) =>
        page.FindAll("button").Single(b => b.TextContent.Trim() == text);

    private static void Pick(ModuleTestContext ctx, string text)
    {
        // Waits until exactly one list item carries the text, so an item that is still loading or
        // a duplicate label fails the test instead of clicking the wrong entry.
        ctx.Popovers.WaitForAssertion(() => Assert.Single(ctx.Popovers.FindAll(".mud-list-item"), i => i.TextContent.Trim() == text), Wait);
        // Queries the items again rather than reusing the elements from the wait, because the
        // popover may have re-rendered in the meantime.
        ctx.Popovers.FindAll(".mud-list-item").Single(i => i.TextContent.Trim() == text).Click();
    }

    [Fact]
    public async Task PrecompiledReporting_searches_fills_exports_cancels_and_clears()
    {
        await using ModuleTestContext ctx = new(server.Client);
        // ModuleTestContext has resolved services already, so IJavaScriptService cannot be replaced:
        // the Core JavaScriptService's interop call is recorded instead.
        MemoryStream file = new();
        // The exported bytes are copied into file, which the XLWorkbook later reads to check the
        // export's contents.
        ctx.JSInterop.SetupVoid("velranexCore.downloadFile", i => { ((DotNetStreamReference)i.Arguments[0]!).Stream.CopyTo(file); return true; }).SetVoidResult();
        var page = ctx.Render<PrecompiledReporting>();

        page.Find(".mud-autocomplete input").Input("order");
        // The counter text is expected to read "10 / 11" for the query "order".
        ctx.Popovers.WaitForAssertion(() => Assert.Contains("10 / 11", ctx.Popovers.Markup), Wait);
        string[] listed = ctx.Popovers.FindAll(".mud-list-item").Select(i => i.TextContent.Trim()).ToArray();
        // Ten items are rendered and each contains "order", yet "Urgent orders" matches the query
        // without being among them.
        Assert.Equal(10, listed.Length);
        Assert.All(listed, n => Assert.Contains("order", n, StringComparison.OrdinalIgnoreCase));
        Assert.DoesNotContain("Urgent orders", listed);

        // Template 9 "Paid orders above an amount": a Bool and a Decimal parameter.
        Pick(ctx, "Paid orders above an amount");
        // Blurring the autocomplete is awaited before waiting for the template's parameter inputs
        // to appear.
        await page.Find(".mud-autocomplete input").BlurAsync(new());
        // The parameter inputs render asynchronously after the pick, so the test polls for both
        // before reading them.
        page.WaitForAssertion(() => Assert.Equal(2, page.FindComponents<DynamicInput>().Count), Wait);
        var inputs = page.FindComponents<DynamicInput>();
        Assert.Equal([InputVariableType.Boolean, InputVariableType.NumberDecimal], inputs.Select(i => i.Instance.InputType));
        Assert.Equal(["Paid - Paid", "MinAmount - Minimum amount"], inputs.Select(i => i.Instance.Label));
        // With no parameter values filled, export stays disabled.
        Assert.True(Button(page, "Excel export").HasAttribute("disabled"));

        // A value for Paid alone is not enough; the decimal is still empty.
        await inputs[0].Find("input").ChangeAsync(new() { Value = true });
        Assert.True(Button(page, "Excel export").HasAttribute("disabled"));
        await inputs[1].Find("input").InputAsync(new() { Value = "500" });
        // Setting Paid back to false keeps export enabled, so false counts as a filled value and
        // the query filters on unpaid orders.
        await inputs[0].Find("input").ChangeAsync(new() { Value = false });
        Assert.False(Button(page, "Excel export").HasAttribute("disabled"));

        // Unpaid orders with amount >= 500 are C-106 (3100), H-110 (2750) and D-111 (899.9).
        await Button(page, "Excel export").ClickAsync(new());
        using (XLWorkbook book = new(file))
        {
            IXLWorksheet sheet = book.Worksheet(1);
            // Column 1 holds only the header and the three expected order numbers, so no other
            // order passed the filter.
            Assert.Equal(["Order no.", "C-106", "H-110", "D-111"], sheet.Column(1).CellsUsed().Select(c => c.GetString()));
            // Rows 2 to 4 of column 3 hold the amounts 3100, 2750 and 899.9, all at or above 500.
            Assert.Equal([3100d, 2750d, 899.9d], Enumerable.Range(2, 3).Select(r => sheet.Cell(r, 3).GetDouble()));
            // Column 4 is false on every data row, matching the Paid = false parameter.
            Assert.All(Enumerable.Range(2, 3), r => Assert.False(sheet.Cell(r, 4).GetBoolean()));
        }

        await Button(page, "Cancel").ClickAsync(new());
        // Cancel removes the parameter inputs, clears the selected template and empties the search
        // text.
        Assert.Empty(page.FindComponents<DynamicInput>());
        Assert.Null(page.FindComponent<MudAutocomplete<PrecompiledReportTemplate>>().Instance.Value);
        // GetAttribute can return null when the value attribute is absent, so null and empty are
        // treated alike.
        Assert.Equal("", page.Find(".mud-autocomplete input").GetAttribute("value") ?? "");

        page.Find(".mud-autocomplete input").Input("light");
        ctx.Popovers.WaitForAssertion(() => Assert.Contains("1 / 1", ctx.Popovers.Markup), Wait);
        Pick(ctx, "Light orders");
        page.WaitForAssertion(() => Assert.Single(page.FindComponents<DynamicInput>()), Wait);
        // Clearing the search text alone, without Cancel, also drops the selected template's
        // inputs.
        page.Find(".mud-autocomplete input").Input("");
        page.WaitForAssertion(() => Assert.Empty(page.FindComponents<DynamicInput>()), Wait);
    }

    [Fact]
    public async Task TemplateEditor_preselects_saves_the_chosen_id_and_cancels()
    {
        await using ModuleTestContext ctx = new(server.Client);
        // Loads the "Survey" template list from the service; the list is then passed to every
        // editor rendered below.
        List<DescribedEntity> surveys = (await ctx.Services.GetRequiredService<IReportService>().GetTemplateList("Survey"))!;
        List<int> saved = [];
        int canceled = 0;
        // Renders a fresh editor for each id. Saves append to saved and each cancel increments
        // canceled.
        IRenderedComponent<TemplateEditor> Editor(int? id) => ctx.Render<TemplateEditor>(p => p
            .Add(e => e.TemplateList, surveys).Add(e => e.TemplateId, id)
            .Add(e => e.TemplateSelected, saved.Add).Add(e => e.Canceled, () => canceled++));

        // Saving straight away with a null id and with 99 each produces 1, while 2 produces 2.
        foreach (int? id in new int?[] { null, 99, 2 })
        {
            await Editor(id).Find("button[title=Save]").ClickAsync(new());
        }
        Assert.Equal([1, 1, 2], saved);

        var editor = Editor(2);
        // The preselected id 2 shows as "Delivery feedback".
        Assert.Equal("Delivery feedback", editor.FindComponent<MudSelect<DescribedEntity>>().Instance.Text);
        // OpenMenu is called through InvokeAsync so that it runs on the renderer's dispatcher.
        await editor.InvokeAsync(editor.FindComponent<MudSelect<DescribedEntity>>().Instance.OpenMenu);
        // Items are labelled "id - name".
        Pick(ctx, "1 - Satisfaction survey");
        await editor.Find("button[title=Save]").ClickAsync(new());
        await editor.Find("button[title=Cancel]").ClickAsync(new());
        // Saving after the new pick appends 1. Cancel then fires Canceled once and sends no
        // further id.
        Assert.Equal([1, 1, 2, 1], saved);
        Assert.Equal(1, canceled);
    }

    [Fact]
    public async Task AddConnectionComponent_sends_the_chosen_connection_or_set()
    {
        await using ModuleTestContext ctx = new(server.Client);
        // Fetches up to 200 connections; the list indexes below refer to this order.
        List<QueryTargetConnection> connections = await ctx.Services.GetRequiredService<IQueryTargetConnectionService>().Get(new QueryObject().AddLimit(200));
        List<HashSet<QueryTargetConnection>> sent = [];
        async Task Choose(bool multi, params int[] indexes)
        {
            // A new component is rendered for each call, so single and multi selection start
            // empty.
            var add = ctx.Render<AddConnectionComponent>(p => p.Add(c => c.TargetConnections, connections)
                .Add(c => c.MultiSelection, multi).Add(c => c.SelectConnections, sent.Add));
            await add.InvokeAsync(add.FindComponent<MudSelect<QueryTargetConnection>>().Instance.OpenMenu);
            // Waits until every connection appears as a list item before clicking by index.
            ctx.Popovers.WaitForAssertion(() => Assert.Equal(connections.Count, ctx.Popovers.FindAll(".mud-list-item").Count), Wait);
            foreach (int i in indexes)
            {
                await ctx.Popovers.FindAll(".mud-list-item")[i].ClickAsync(new());
            }
            await add.Find("button[title=Save]").ClickAsync(new());
        }

        await Choose(false, 2);
        await Choose(true, 1, 3);
        // Index 2 is the connection with EntryId 3.
        Assert.Equal([3], sent[0].Select(c => c.EntryId));
        // The exact instance from the list is sent, not a copy.
        Assert.Same(connections[2], sent[0].Single());
        // A HashSet has no defined order, so the ids are sorted before comparing.
        Assert.Equal([2, 4], sent[1].Select(c => c.EntryId).Order());
    }

    [Fact]
    public async Task QueryEditor_calls_of_other_screens_follow_the_ticked_columns()
    {
        await using ModuleTestContext ctx = new(server.Client);
        // Revenue is declared as a required Customer column, so a query without it must fail
        // validation.
        var editor = ctx.Render<SpreadSheetQueryEditor>(p => p.Add(e => e.RequiredOutputTypeAndColumns,
            [new RequiredOutputTypeAndColumns { RequiredTypeName = "Customer", RequiredColumnNames = ["Revenue"] }]));
        // Waits until the tree renders the Revenue column before any checkbox is ticked.
        editor.WaitForAssertion(() => Assert.Contains("Revenue", editor.Markup), Wait);
        // Finds the tree row whose caption equals the text and ticks that row's checkbox.
        Task Tick(string caption) => editor.FindAll(".mud-treeview-item-content")
            .Single(r => r.QuerySelector("p.mud-typography-body1")?.TextContent.Trim() == caption)
            .QuerySelector("input.mud-checkbox-input")!.ChangeAsync(new() { Value = true });
        SpreadSheetQueryEditor query = editor.Instance;

        await Tick("Name");
        // Name alone fails validation while the required Revenue column is unticked.
        Assert.False(query.ValidateQuery());
        await Tick("Revenue");
        Assert.True(query.ValidateQuery());

        // Customers in data order; the page at offset 2 of size 2 is Cedar Media and Delta Bikes.
        Assert.Equal(8, await query.GetDatasetCount());
        // Offset 2, page size 2.
        ComplexQuery complex = await query.GetDataset(2, 2);
        // Revenue is converted to decimal so the comparison does not depend on the numeric type
        // the query returns.
        Assert.Equal(["Cedar Media:230000", "Delta Bikes:18000"], complex.Records.Select(r => $"{r.Values["Name"]}:{Convert.ToDecimal(r.Values["Revenue"])}"));

        Spreadsheet sheet = (await query.GetSpreadsheetDataset(2, 2))!;
        Assert.Equal(["Name", "Revenue"], sheet.Header.Select(h => h.PropertyPath));
        Assert.Equal(["Cedar Media:230000", "Delta Bikes:18000"], sheet.Rows.Select(r => $"{r[0]}:{Convert.ToDecimal(r[1])}"));

        SpreadsheetQuery spreadsheetQuery = query.GetSpreadsheetQuery()!;
        Assert.Equal("Customer", spreadsheetQuery.Target.TypeName);
        // Columns follow the order in which they were ticked, Name then Revenue.
        Assert.Equal(["Name", "Revenue"], spreadsheetQuery.Columns.Properties.Keys);
        Assert.Equal(["Name", "Revenue"], spreadsheetQuery.Target.ColumnNames.Keys);
    }
}
