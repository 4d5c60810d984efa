/*
 * Client for the reporting server's query endpoints, built on the base class's Post and
 * PostForFile. The paged calls wrap the query and the optional page in one ReportingRequest body.
 * A failed call gives a null spreadsheet, an empty ComplexQuery or a null export stream instead of
 * an exception.
 */
using Velranex.Core.Models.General;
using Velranex.Core.Models.Technical.Query;
using Velranex.Reporting.Implementation.Helpers;
using Velranex.Reporting.Interfaces;
using Velranex.Reporting.Models.Common;
using Velranex.Reporting.Models.Query;
using Velranex.Reporting.Models.Reporting;

namespace Velranex.Reporting.Implementation.Services;

public class AdvancedQueryService(HttpClient http) : ReportingHttpService(http), IAdvancedQueryService
{
    public async Task<int> QueryCount(Target target, Func<BackendResult, Task>? callback = null)
    {
        (bool ok, int count) = await Post<Target, int>("query/count", target);
        // The callback runs on failure too, with IsSuccessful false; the count is then the default
        // 0.
        await Notify(callback, ok);
        return count;
    }

    public async Task<Spreadsheet?> QuerySpreadsheet(SpreadsheetQuery query, QueryObject? queryObject = null) =>
        (await Post<ReportingRequest<SpreadsheetQuery>, Spreadsheet>("query/spreadsheet", new() { Query = query, QueryObject = queryObject })).Value;

    public async Task<ComplexQuery> QueryComplex(Target target, QueryObject? queryObject = null) =>
        (await Post<ReportingRequest<Target>, ComplexQuery>("query/complex", new() { Query = target, QueryObject = queryObject })).Value ?? new ComplexQuery();

    public Task<(Stream? stream, string contentType, string? fileName)> ExportToExcel(SpreadsheetQuery query) =>
        PostForFile("query/excel", query);
}
