/*
 * Starts an in-process reporting server on a loopback port once for the whole test class, then
 * drives the client-side reporting services against it over HTTP. ReportingServerFixture owns the
 * WebApplication and the HttpClient. xUnit calls InitializeAsync before the first test and
 * DisposeAsync after the last, and every test reaches the same Client through the primary
 * constructor. The tests check connections, column metadata, conditions, counts, paged
 * spreadsheets, nested records, Excel exports, template create/update/delete, and precompiled
 * reports. The template test deletes the entry it creates, so later listings match the earlier
 * ones.
 */
using System.Globalization;
using AutoMapper;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Velranex.Core.Interfaces.Services;
using Velranex.Core.Models.General;
using Velranex.Core.Models.Technical.Query;
using Velranex.Core.Shared.General;
using Velranex.Reporting.Implementation.Helpers;
using Velranex.Reporting.Implementation.Services;
using Velranex.Reporting.Models.Common;
using Velranex.Reporting.Models.Query;
using Velranex.Reporting.Models.Query.QueryCondition;
using Velranex.Reporting.Models.Reporting;
using Velranex.Reporting.Models.ReportTemplate;
using Velranex.Reporting.Shared;
using Velranex.ReportingServer;
using Xunit;

namespace Velranex.Reporting.Tests;

/// <summary>The reporting server stand-in on a free local port; Client points at it.</summary>
public class ReportingServerFixture : IAsyncLifetime
{
    private WebApplication app = null!;

    public HttpClient Client { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder();
        // Port 0 makes the OS pick a free port, so concurrent runs cannot collide; the real port
        // is read back after start.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        // Removing all providers keeps server log output out of the test runner.
        builder.Logging.ClearProviders();
        app = builder.Build();
        app.MapReportingServer();
        await app.StartAsync();
        string address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        // The trailing slash makes relative request paths resolve beneath the base address instead
        // of replacing its last segment.
        Client = new HttpClient { BaseAddress = new Uri(address.TrimEnd('/') + "/") };
    }

    public async Task DisposeAsync()
    {
        // The client is disposed before the app it talks to, so no request can outlive the server.
        Client.Dispose();
        await app.DisposeAsync();
    }
}

public class ReportingServerTests(ReportingServerFixture fixture) : IClassFixture<ReportingServerFixture>
{
    private HttpClient Client => fixture.Client;

    /// <summary>
    /// Only the "en" entry is set, which is the key that Flat and the name assertions read back.
    /// </summary>
    private static LocalizedString L(string en) => new() { ["en"] = en };

    /// <summary>A cell as text: arrays joined with "|", a LocalizedString as its English text.</summary>
    private static string Flat(object? value) => value switch
    {
        JArray a => string.Join("|", a.Select(Flat)),
        JObject o => (string)o["en"]!,
        JValue v => Flat(v.Value),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value?.ToString() ?? ""
    };

    /// <summary>
    /// Replaces browser download delivery by keeping the bytes ReportService passes to
    /// DownloadFile; fileName and contentType are ignored.
    /// </summary>
    private sealed class DownloadRecorder : IJavaScriptService
    {
        public MemoryStream File { get; } = new();

        public async Task DownloadFile(Stream stream, string fileName, string contentType)
        {
            await stream.CopyToAsync(File);
            // Rewinding lets an XLWorkbook opened on File read from the first byte rather than
            // from the end of the copy.
            File.Position = 0;
        }
    }

    [Fact]
    public async Task Connections_templates_columns_and_conditions()
    {
        // A limit of 200 returns every connection in one page, so the ID assertion sees the full
        // set.
        var connections = await new QueryTargetConnectionService(Client).Get(new QueryObject().AddLimit(200));
        Assert.Equal([1, 2, 3, 4], connections.Select(c => c.EntryId));
        Assert.Equal(["Order", "Contact"], connections.Where(c => c.LeftSideTypeName == "Customer").Select(c => c.RightSideTypeName));
        // Survey is the dynamic type: its column list changes with TemplateId, as the two Survey
        // column requests below show.
        Assert.True(connections.Single(c => c.LeftSideTypeName == "Survey").LeftSideDynamic);

        ReportService reports = new(Client, new DownloadRecorder());
        Assert.Equal([1, 2], (await reports.GetTemplateList("Survey"))!.Select(t => t.EntryId));
        // Column metadata is a tree, so nested Properties lookups walk from Customer through
        // Address and City down to CountryId.
        PropertyMeta customer = (await reports.GetColumnList(new MultiTarget { TypeName = "Customer" }))!;
        Assert.Equal("LocalizedString", customer.Properties["Category"].TypeName);
        Assert.Equal("Int32", customer.Properties["Address"].Properties["City"].Properties["CountryId"].TypeName);
        PropertyMeta satisfaction = (await reports.GetColumnList(new MultiTarget { TypeName = "Survey", TemplateId = 1 }))!;
        PropertyMeta delivery = (await reports.GetColumnList(new MultiTarget { TypeName = "Survey", TemplateId = 2 }))!;
        Assert.Contains("Score", satisfaction.Properties.Keys);
        Assert.DoesNotContain("Score", delivery.Properties.Keys);
        Assert.Contains("Carrier", delivery.Properties.Keys);

        QueryConditionService conditions = new(Client);
        // Customer conditions come back as EntryIds 1 to 14 in order, so list index n holds
        // EntryId n+1.
        var customerConditions = await conditions.Get(new QueryObject().AddFilter("TargetTypeName", "Customer"));
        Assert.Equal(Enumerable.Range(1, 14), customerConditions.Select(c => c.EntryId));
        // Index 9 is condition 10, whose first parameter is a remote list; index 8, condition 9,
        // holds a local list.
        Assert.IsType<RemoteListConditionParameter>(customerConditions[9].Parameters[0]);
        Assert.IsType<LocalListConditionParameter>(customerConditions[8].Parameters[0]);
        // Both filters apply together: Survey conditions of template 2 narrow to EntryIds 19 and
        // 20.
        var deliveryConditions = await conditions.Get(new QueryObject().AddFilter("TargetTypeName", "Survey").AddFilter("TemplateId", 2));
        Assert.Equal([19, 20], deliveryConditions.Select(c => c.EntryId));
    }

    [Fact]
    public async Task Count_spreadsheet_complex_and_excel_agree()
    {
        // Customers with revenue >= 50000 (1, 2, 3, 5, 6, 8) by name descending; page 2 of size 2 is Elm, then Cedar.
        MultiTarget target = new()
        {
            TypeName = "Customer", QueryTypeName = "Customer",
            ColumnNames = { ["Name"] = L("Name"), ["Category"] = null! },
            Orderings = [new Ordering { PropertyName = "Name", Direction = OrderDirection.Descending, Cardinality = 1 }],
            Condition = new SavedConditionDto { Identifier = 1, Parameters = ["GreaterThanOrEqual", 50000m] },
            Children = [new TargetConnection { ConnectionId = 1, QueryTypeName = "Order", ColumnNames = { ["Number"] = L("Order no."), ["Amount"] = L("Amount") } }]
        };
        // The column dictionaries are copied from the target, so later edits to target.ColumnNames
        // do not reach query.Columns.
        SpreadsheetQuery query = new()
        {
            Target = target,
            Columns = new() { Properties = new(target.ColumnNames), Children = [new() { Properties = new(target.Children[0].ColumnNames) }] }
        };
        AdvancedQueryService service = new(Client);
        // Captures the BackendResult passed to the callback, so success can be asserted after the
        // count returns.
        BackendResult? outcome = null;

        // The count ignores paging: all six matching customers are counted.
        Assert.Equal(6, await service.QueryCount(target, r => { outcome = r; return Task.CompletedTask; }));
        Assert.True(outcome!.IsSuccessful);

        // With six rows in descending name order, offset 2 and limit 2 select the third and fourth
        // rows, Elm and Cedar.
        Spreadsheet page = (await service.QuerySpreadsheet(query, new QueryObject().AddOffset(2).AddLimit(2)))!;
        Assert.Equal(["Name", "Category", "Number", "Amount"], page.Header.Select(h => h.PropertyPath));
        Assert.Equal(["String", "LocalizedString", "String", "Decimal"], page.Header.Select(h => h.TypeName));
        Assert.Null(page.Header[1].Name);
        // Child values fold into one cell per column, so Flat turns Elm's two orders into
        // "E-107|E-108" and their amounts into "7800|640".
        Assert.Equal(["Elm Logistics;Logistics;E-107|E-108;7800|640", "Cedar Media;Services;C-104|C-105|C-106;15000|220|3100"],
            page.Rows.Select(r => string.Join(";", r.Select(Flat))));

        // The same page comes back as nested records: each record keeps a separate record list per
        // child connection.
        ComplexQuery complex = await service.QueryComplex(target, new QueryObject().AddOffset(2).AddLimit(2));
        Assert.Equal(["Elm Logistics", "Cedar Media"], complex.Records.Select(r => Flat(r.Values["Name"])));
        Assert.Equal(["C-104", "C-105", "C-106"], complex.Records[1].Children[0].Records.Select(r => Flat(r.Values["Number"])));

        (Stream? stream, _, string? fileName) = await service.ExportToExcel(query);
        // The export is not paged; its file name carries an eight-digit and a six-digit timestamp
        // part.
        Assert.Matches(@"^Report_\d{8}_\d{6}\.xlsx$", fileName);
        MemoryStream file = new();
        await stream!.CopyToAsync(file);
        using XLWorkbook book = new(file);
        IXLWorksheet sheet = book.Worksheet(1);
        // There are seven rows: the header plus all six customers. Row 4 is the third customer by
        // name, Elm.
        Assert.Equal(7, sheet.LastRowUsed()!.RowNumber());
        Assert.Equal(["Name", "Category", "Order no.", "Amount"], sheet.Row(1).Cells(1, 4).Select(c => c.GetString()));
        // In Excel, child values are joined with ", ", and the null Category label falls back to
        // its property path in the header.
        Assert.Equal(["Elm Logistics", "Logistics", "E-107, E-108", "7800, 640"], sheet.Row(4).Cells(1, 4).Select(c => c.GetString()));

        // query.Target is the same object as target, so the stricter condition also applies to the
        // spreadsheet request below.
        target.Condition = new SavedConditionDto { Identifier = 1, Parameters = ["GreaterThan", 1000000m] };
        Assert.Equal(0, await service.QueryCount(target));
        Assert.Empty((await service.QuerySpreadsheet(query, new QueryObject().AddLimit(10)))!.Rows);
    }

    [Fact]
    public async Task Query_templates_are_created_listed_updated_and_deleted()
    {
        // ReportTemplateService needs a mapper built from the reporting profile.
        IMapper mapper = new MapperConfiguration(cfg => cfg.AddProfile<ReportingMapperDefinitions>()).CreateMapper();
        ReportTemplateService service = new(Client, mapper);
        int successes = 0;
        // Counts onSuccess calls; create, update and delete should each add one, giving three.
        Func<BackendResult, Task> success = _ => { successes++; return Task.CompletedTask; };

        ReportTemplate created = await service.Create(new ReportTemplate
        {
            Name = L("Big customers"),
            Target = new MultiTarget { TypeName = "Customer", Condition = new SavedConditionDto { Identifier = 1, Parameters = ["GreaterThan", 1000m] } }
        }, success);
        Assert.True(created.EntryId > 0);
        // The saved condition keeps its concrete SavedConditionDto type through creation.
        Assert.IsType<SavedConditionDto>(created.Target.Condition);
        Assert.Contains(await service.Get(), t => t.EntryId == created.EntryId && t.Name!["en"] == "Big customers");

        // Update fills this object with the saved template; afterwards it holds the created id and
        // the new name.
        ReportTemplate original = new();
        Assert.True(await service.Update(created.EntryId, new ReportTemplate { Name = L("Renamed"), Target = created.Target }, original, onSuccess: success));
        Assert.Equal((created.EntryId, "Renamed"), (original.EntryId, original.Name!["en"]));
        Assert.True(await service.Delete(created.EntryId, success));
        Assert.DoesNotContain(await service.Get(), t => t.EntryId == created.EntryId);
        Assert.Equal(3, successes);

        bool failed = false;
        // The entry is already deleted, so Update returns false and calls onFailure instead of
        // onSuccess.
        Assert.False(await service.Update(created.EntryId, created, original, onFailure: _ => { failed = true; return Task.CompletedTask; }, onSuccess: success));
        Assert.False(await service.Delete(created.EntryId, success));
        Assert.True(failed);
        // Neither failed call invoked onSuccess, so the count stays at three.
        Assert.Equal(3, successes);
    }

    [Fact]
    public async Task Precompiled_templates_are_searched_counted_and_exported()
    {
        PrecompiledReportTemplateService templates = new(Client);
        var found = await templates.Get(QueryObject.CreateNew().AddOrder("EntryId", OrderDirection.Asc).AddLimit(10).AddFilter("Name", "ORDER", FilterType.Contains, false));
        Assert.Equal(Enumerable.Range(1, 10), found.Select(t => t.EntryId));
        // The count ignores any limit: eleven templates match the filter, while the limited,
        // ordered Get above returned the first ten.
        Assert.Equal(11, await templates.GetCount(new QueryObject().AddFilter("Name", "ORDER", FilterType.Contains, false)));

        // Template 9 "Paid orders above an amount": paid orders with amount >= 1000 are 101, 104 and 107.
        DownloadRecorder recorder = new();
        // Parameter values are passed as strings keyed by parameter name; the workbook arrives
        // through the recorder's DownloadFile.
        await new ReportService(Client, recorder).GetPrecompiledExcel(new PrecompiledReport { TemplateId = 9, Parameters = { ["Paid"] = "True", ["MinAmount"] = "1000" } });
        using XLWorkbook book = new(recorder.File);
        IXLWorksheet sheet = book.Worksheet(1);
        // Column 1 holds the header and then the three matching orders in order-number order.
        Assert.Equal(["Order no.", "A-101", "C-104", "E-107"], sheet.Column(1).CellsUsed().Select(c => c.GetString()));
        Assert.Equal(["Order no.", "Order date", "Amount", "Paid"], sheet.Row(1).Cells(1, 4).Select(c => c.GetString()));
        // Row 2 is order A-101: the amount reads as a number and Paid as a boolean.
        Assert.Equal(("2024-01-10", 1200d, true), (sheet.Cell(2, 2).GetString(), sheet.Cell(2, 3).GetDouble(), sheet.Cell(2, 4).GetBoolean()));
    }
}
