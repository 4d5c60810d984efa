/*
 * Fetches saved query conditions by posting the optional filter; a null filter sends no body, and
 * a failed call gives an empty list.
 */
using Velranex.Core.Models.Technical.Query;
using Velranex.Reporting.Interfaces;
using Velranex.Reporting.Models.Query.QueryCondition;

namespace Velranex.Reporting.Implementation.Services;

public class QueryConditionService(HttpClient http) : ReportingHttpService(http), IQueryConditionService
{
    public async Task<List<QueryCondition>> Get(QueryObject? filter = null) =>
        (await Post<QueryObject?, List<QueryCondition>>("conditions/query", filter)).Value ?? [];
}
