/*
 * Lists and counts precompiled report templates by posting the query object; a failed list call
 * gives an empty list and a failed count gives 0.
 */
using Velranex.Core.Models.Technical.Query;
using Velranex.Reporting.Interfaces;
using Velranex.Reporting.Models.PrecompiledReportTemplate;

namespace Velranex.Reporting.Implementation.Services;

public class PrecompiledReportTemplateService(HttpClient http) : ReportingHttpService(http), IPrecompiledReportTemplateService
{
    public async Task<List<PrecompiledReportTemplate>> Get(QueryObject query) =>
        (await Post<QueryObject, List<PrecompiledReportTemplate>>("precompiled/query", query)).Value ?? [];

    public async Task<long> GetCount(QueryObject query) =>
        (await Post<QueryObject, long>("precompiled/count", query)).Value;
}
