using Velranex.Core.Models.Technical.Query;
using Velranex.Reporting.Models.Common;
using Velranex.Reporting.Models.Language;
using Velranex.Reporting.Models.Query.QueryTargetConnection;
using Velranex.Reporting.Models.Reporting;
using Velranex.Reporting.Views.Components.Columns;
using Velranex.Reporting.Views.Components.Datasources;
using Velranex.Reporting.Views.Components.QueryFilter;
using Velranex.Reporting.Views.Components.Result;
using Microsoft.AspNetCore.Components;

namespace Velranex.Reporting.Views.Components.Editors;

/// <summary>
/// This class implements the required editor for SpreadSheet reports.
/// It extends the <see cref="QueryEditorBase"/>.
/// </summary>
public partial class SpreadSheetQueryEditor : QueryEditorBase
{
    /// <summary>
    /// Declaration of an event that is invoked if the query has changed
    /// </summary>
    [Parameter]
    public EventCallback<SpreadsheetQuery> QueryChanged { get; set; }

    /// <summary>
    /// Declaration of the column editor
    /// </summary>
    private ColumnEditor? columnEditor;

    /// <summary>
    /// Declaration of the query filter editor
    /// </summary>
    private QueryFilterEditor? queryFilterEditor;
    
    /// <summary>
    /// Method to get the dataset for the preview
    /// </summary>
    /// <param name="offset"></param>
    /// <param name="limit"></param>
    /// <returns></returns>
    public async Task<Spreadsheet?> GetSpreadsheetDataset(int? offset = null, int? limit = null)
    {
        QueryObject? queryObject = null;

        if (offset.HasValue)
        {
            // Offset and limit are optional and independent; a query object is created only when
            // at least one is given, so with neither the service receives null.
            queryObject = new QueryObject()
                .AddOffset(offset.Value);
        }

        if (limit.HasValue)
        {
            // Reuses the object created for the offset, so offset and limit travel together in one
            // query object.
            queryObject ??= new QueryObject();
            queryObject.AddLimit(limit.Value);
        }

        // Checked after building the paging object, so a template without a column list returns
        // null and no query is sent.
        if (ReportTemplate.ColumnList == null)
        {
            return null;
        }
        
        // The query is rebuilt from the current template on every call, so each page the table
        // requests reflects the latest target and columns.
        var result = await AdvancedQueryService.QuerySpreadsheet(new SpreadsheetQuery
        {
            Target = ReportTemplate.Target,
            Columns = ReportTemplate.ColumnList
        },queryObject);

        return result;

    }

    /// <summary>
    /// Method to get the spreadsheet query
    /// </summary>
    public SpreadsheetQuery? GetSpreadsheetQuery()
    {
        // Returns null rather than a query with no columns; QueryChanged listeners receive this
        // null until columns exist.
        return ReportTemplate.ColumnList == null 
            ? null 
            : new SpreadsheetQuery
                    {
                        Target = ReportTemplate.Target,
                        Columns = ReportTemplate.ColumnList
                    };
    }

    /// <summary>
    /// Loads the base New
    /// </summary>
    protected override async Task New()
    {
        await base.New();

        // The parent is notified after the base has reset the template, so it sees the new state.
        await QueryChanged.InvokeAsync(GetSpreadsheetQuery());
    }

    /// <summary>
    /// Loads the base Load
    /// </summary>
    protected override async Task Load()
    {
        await base.Load();

        await QueryChanged.InvokeAsync(GetSpreadsheetQuery());
    }

    /// <summary>
    /// Loads the base Delete
    /// </summary>
    protected override async Task Delete()
    {
        await base.Delete();

        await QueryChanged.InvokeAsync(GetSpreadsheetQuery());
    }

    /// <summary>
    /// Method that is invoked, if the target has changed
    /// </summary>
    /// <param name="target"></param>
    private async Task TargetChanged(Target target)
    {
        // The template is updated before the child editors refresh, so they rebuild their
        // selectors from the new target.
        OnTargetChanged(target);
        if (columnEditor != null)
        {
            await columnEditor.RefreshColumnSelector(target);
        }
        if (queryFilterEditor != null)
        {
            await queryFilterEditor.RefreshQueryFilterSelector(target);
        }

        // The parent is notified last, once the column and filter selectors match the new target.
        await QueryChanged.InvokeAsync(GetSpreadsheetQuery());
    }

    /// <summary>
    /// Method that is invoked when the selected columns from the <see cref="ColumnEditor"/> have been changed
    /// </summary>
    private async Task SelectedColumnsChanged()
    {
        // Reapplies the unchanged target so that the base logic runs for a column change as well.
        OnTargetChanged(ReportTemplate.Target);

        await QueryChanged.InvokeAsync(GetSpreadsheetQuery());
    }

    /// <summary>
    /// Method that is invoked if the filter for the target has changed
    /// </summary>
    /// <param name="target"></param>
    private async Task FilterChanged(Target target)
    {
        OnTargetChanged(target);
        if (queryFilterEditor != null)
        {
            await queryFilterEditor.RefreshQueryFilterSelector(target);
        }

        await QueryChanged.InvokeAsync(GetSpreadsheetQuery());
    }
}
