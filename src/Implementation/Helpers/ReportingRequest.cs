using Velranex.Core.Models.Technical.Query;

namespace Velranex.Reporting.Implementation.Helpers;

/// <summary>
/// Body of a paged query request: what to query and the page asked.
/// </summary>
public class ReportingRequest<T>
{
    public T Query { get; set; } = default!;

    public QueryObject? QueryObject { get; set; }
}
