/*
 * Fetches the joins between query types by posting the optional query object; without one no body
 * is sent, and a failed call gives an empty list.
 */
using Velranex.Core.Models.Technical.Query;
using Velranex.Reporting.Interfaces;
using Velranex.Reporting.Models.Query.QueryTargetConnection;

namespace Velranex.Reporting.Implementation.Services;

public class QueryTargetConnectionService(HttpClient http) : ReportingHttpService(http), IQueryTargetConnectionService
{
    public async Task<List<QueryTargetConnection>> Get(QueryObject? query = null) =>
        (await Post<QueryObject?, List<QueryTargetConnection>>("connections/query", query)).Value ?? [];
}
