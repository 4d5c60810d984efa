// Stand-in for the reporting server: maps its HTTP endpoints (api/reporting/...) into a host.
using ClosedXML.Excel;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;
using Velranex.Core.Models.General.BaseClasses;
using Velranex.Core.Models.Technical.Query;
using Velranex.Core.Shared.General;
using Velranex.Reporting.Implementation.Helpers;
using Velranex.Reporting.Models.Common;
using Velranex.Reporting.Models.PrecompiledReportTemplate;
using Velranex.Reporting.Models.Query;
using Velranex.Reporting.Models.Query.QueryCondition;
using Velranex.Reporting.Models.Query.QueryTargetConnection;
using Velranex.Reporting.Models.Reporting;
using Velranex.Reporting.Models.ReportTemplate;

namespace Velranex.ReportingServer;

public static class ReportingServerEndpoints
{
    private const string Xlsx = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

    /// <summary>Saved query templates of this process, shared by all requests.</summary>
    private static readonly List<ReportTemplate> templates = new();

    public static IEndpointRouteBuilder MapReportingServer(this IEndpointRouteBuilder endpoints)
    {
        ReportingData data = ReportingData.Instance;
        QueryEngine engine = new(data);
        RouteGroupBuilder api = endpoints.MapGroup("api/reporting");

        api.MapPost("connections/query", async (HttpRequest r) =>
            Json(ReportingData.As<List<QueryTargetConnection>>((await Read<QueryObject>(r)).Apply(data.Connections))));

        api.MapGet("types/{type}/templates", (string type) =>
            Json(ReportingData.As<List<DescribedEntity>>(data.Types.GetValueOrDefault(type)?.Templates ?? [])));

        api.MapGet("types/{type}/columns", (string type, string? templateId) =>
            data.Meta(type, int.TryParse(templateId, out int id) ? id : null) is PropertyMeta meta ? Json(meta) : Results.NotFound());

        api.MapPost("conditions/query", async (HttpRequest r) =>
            Json(ReportingData.As<List<QueryCondition>>((await Read<QueryObject>(r)).Apply(data.Conditions))));

        api.MapPost("query/count", async (HttpRequest r) => Json(engine.Rows((await Read<Target>(r))!).Count));

        api.MapPost("query/spreadsheet", async (HttpRequest r) =>
        {
            ReportingRequest<SpreadsheetQuery> request = (await Read<ReportingRequest<SpreadsheetQuery>>(r))!;
            QueryEngine.ApplyColumns(request.Query.Target, request.Query.Columns);
            return Json(engine.Spreadsheet(request.Query.Target, QueryEngine.Page(engine.Rows(request.Query.Target), request.QueryObject)));
        });

        api.MapPost("query/complex", async (HttpRequest r) =>
        {
            ReportingRequest<Target> request = (await Read<ReportingRequest<Target>>(r))!;
            return Json(engine.Complex(request.Query, QueryEngine.Page(engine.Rows(request.Query), request.QueryObject)));
        });

        api.MapPost("query/excel", async (HttpRequest r) =>
        {
            SpreadsheetQuery query = (await Read<SpreadsheetQuery>(r))!;
            QueryEngine.ApplyColumns(query.Target, query.Columns);
            Spreadsheet sheet = engine.Spreadsheet(query.Target, engine.Rows(query.Target));
            return Excel(sheet.Header.Select(h => Caption(h.Name) ?? h.PropertyPath), sheet.Rows);
        });

        api.MapGet("templates", () => { lock (templates) { return Json(templates.ToList()); } });

        api.MapPost("templates", async (HttpRequest r) =>
        {
            ReportTemplate template = (await Read<ReportTemplate>(r))!;
            lock (templates)
            {
                template.EntryId = templates.Select(t => t.EntryId).DefaultIfEmpty(0).Max() + 1;
                templates.Add(template);
            }
            return Json(template);
        });

        api.MapPut("templates/{id:int}", async (int id, HttpRequest r) =>
        {
            ReportTemplate template = (await Read<ReportTemplate>(r))!;
            template.EntryId = id;
            lock (templates)
            {
                int index = templates.FindIndex(t => t.EntryId == id);
                if (index < 0)
                {
                    return Results.NotFound();
                }
                templates[index] = template;
            }
            return Json(template);
        });

        api.MapDelete("templates/{id:int}", (int id) =>
        {
            lock (templates)
            {
                return templates.RemoveAll(t => t.EntryId == id) == 0 ? Results.NotFound() : Json(true);
            }
        });

        api.MapPost("precompiled/query", async (HttpRequest r) =>
            Json(ReportingData.As<List<PrecompiledReportTemplate>>((await Read<QueryObject>(r)).Apply(data.PrecompiledTemplates))));

        api.MapPost("precompiled/count", async (HttpRequest r) =>
        {
            QueryObject query = (await Read<QueryObject>(r)) ?? new();
            query.Offset = null;
            query.Limit = null;
            return Json((long)query.Apply(data.PrecompiledTemplates).Count());
        });

        api.MapPost("precompiled/excel", async (HttpRequest r) =>
        {
            PrecompiledReport report = (await Read<PrecompiledReport>(r))!;
            if (data.PrecompiledTemplates.FirstOrDefault(t => t.EntryId == report.TemplateId) is not DataPrecompiledTemplate template)
            {
                return Results.NotFound();
            }
            return Excel(template.Columns.Select(c => Caption(engine.Meta(template.Source, null, c)?.DisplayName) ?? c),
                engine.Precompiled(template, report.Parameters).Select(e => template.Columns.Select(c => (object?)QueryEngine.Read(e, c)).ToList()));
        });

        return endpoints;
    }

    private static async Task<T?> Read<T>(HttpRequest request)
    {
        string body = await new StreamReader(request.Body).ReadToEndAsync();
        return body.Length == 0 ? default : ReportingJson.Deserialize<T>(body);
    }

    private static IResult Json<T>(T value) => Results.Content(ReportingJson.Serialize(value), "application/json");

    /// <summary>The caption's English text, else its first text.</summary>
    private static string? Caption(LocalizedString? caption) => caption?.GetValueOrDefault("en") ?? caption?.Values.FirstOrDefault();

    /// <summary>A sheet with a header row and one row per result row: numbers and booleans as such, everything else as text.</summary>
    private static IResult Excel(IEnumerable<string> header, IEnumerable<List<object?>> rows)
    {
        using XLWorkbook workbook = new();
        IXLWorksheet sheet = workbook.AddWorksheet("Report");
        int column = 1;
        foreach (string caption in header)
        {
            sheet.Cell(1, column++).Value = caption;
        }
        int row = 2;
        foreach (List<object?> values in rows)
        {
            for (int i = 0; i < values.Count; i++)
            {
                object? value = QueryEngine.Plain(values[i]);
                sheet.Cell(row, i + 1).Value = value switch
                {
                    null => Blank.Value,
                    bool b => b,
                    long or int or double or decimal or float => Convert.ToDouble(value),
                    object other => QueryEngine.Text(other)
                };
            }
            row++;
        }
        using MemoryStream stream = new();
        workbook.SaveAs(stream);
        return Results.File(stream.ToArray(), Xlsx, $"Report_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx");
    }
}
