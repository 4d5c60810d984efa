using Velranex.Core.Shared.General;
using Velranex.Reporting.Models.Query.QueryCondition;

namespace Velranex.Reporting.Models.PrecompiledReportTemplate;

/// <summary>
/// A report the server computes from parameter values.
/// </summary>
public class PrecompiledReportTemplate
{
    public int EntryId { get; set; }

    public LocalizedString Name { get; set; } = new();

    public Dictionary<string, ConditionParameter> Parameters { get; set; } = new();
}
