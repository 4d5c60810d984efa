using Velranex.Core.Models.General;
using Velranex.Core.Models.General.BaseClasses;
using Velranex.Core.Models.Technical.Query;
using Velranex.Reporting.Models.Common;
using Velranex.Reporting.Models.Query;
using Velranex.Reporting.Models.Reporting;

namespace Velranex.Reporting.Interfaces;

using PrecompiledReportTemplate = Velranex.Reporting.Models.PrecompiledReportTemplate.PrecompiledReportTemplate;
using QueryCondition = Velranex.Reporting.Models.Query.QueryCondition.QueryCondition;
using QueryTargetConnection = Velranex.Reporting.Models.Query.QueryTargetConnection.QueryTargetConnection;
using ReportTemplate = Velranex.Reporting.Models.ReportTemplate.ReportTemplate;

public interface IReportService
{
    /// <summary>
    /// Templates of a dynamic type.
    /// </summary>
    Task<List<DescribedEntity>?> GetTemplateList(string typeName);

    /// <summary>
    /// Metadata of the target's type (and template); its Properties are the columns.
    /// </summary>
    Task<PropertyMeta?> GetColumnList(MultiTarget target);

    /// <summary>
    /// Computes a precompiled report and downloads it as an Excel file.
    /// </summary>
    Task GetPrecompiledExcel(PrecompiledReport report);
}

public interface IQueryConditionService
{
    Task<List<QueryCondition>> Get(QueryObject? filter = null);
}

public interface IAdvancedQueryService
{
    /// <summary>
    /// Number of rows of the query; the callback gets the outcome either way.
    /// </summary>
    Task<int> QueryCount(Target target, Func<BackendResult, Task>? callback = null);

    Task<Spreadsheet?> QuerySpreadsheet(SpreadsheetQuery query, QueryObject? queryObject = null);

    Task<ComplexQuery> QueryComplex(Target target, QueryObject? queryObject = null);

    Task<(Stream? stream, string contentType, string? fileName)> ExportToExcel(SpreadsheetQuery query);
}

public interface IReportTemplateService
{
    Task<List<ReportTemplate>> Get();

    /// <summary>
    /// Stores a new template and returns it with its new EntryId; on failure the given template.
    /// </summary>
    Task<ReportTemplate> Create(ReportTemplate template, Func<BackendResult, Task>? onSuccess = null);

    /// <summary>
    /// Overwrites the stored template and, on success, copies the stored state onto the original.
    /// </summary>
    Task<bool> Update(int entryId, ReportTemplate template, ReportTemplate original, Func<BackendResult, Task>? onFailure = null, Func<BackendResult, Task>? onCompleted = null, Func<BackendResult, Task>? onSuccess = null);

    Task<bool> Delete(int entryId, Func<BackendResult, Task>? onSuccess = null);
}

public interface IQueryTargetConnectionService
{
    Task<List<QueryTargetConnection>> Get(QueryObject? query = null);
}

public interface IPrecompiledReportTemplateService
{
    Task<List<PrecompiledReportTemplate>> Get(QueryObject query);

    Task<long> GetCount(QueryObject query);
}
