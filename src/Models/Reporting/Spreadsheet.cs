using Velranex.Core.Shared.General;
using Velranex.Reporting.Models.Common;

namespace Velranex.Reporting.Models.Reporting;

/// <summary>
/// A query whose result is a table: the target tree and the columns it outputs.
/// </summary>
public class SpreadsheetQuery
{
    public MultiTarget Target { get; set; } = new();

    public TargetColumnList Columns { get; set; } = new();
}

/// <summary>
/// A page of a query result: one header cell and one value per column in each row.
/// </summary>
public class Spreadsheet
{
    public List<SpreadsheetColumn> Header { get; set; } = new();

    public List<List<object?>> Rows { get; set; } = new();
}

public class SpreadsheetColumn
{
    public LocalizedString? Name { get; set; }

    public string PropertyPath { get; set; } = string.Empty;

    public string TypeName { get; set; } = string.Empty;
}

/// <summary>
/// A precompiled report to run: its template and the parameter values as strings.
/// </summary>
public class PrecompiledReport
{
    public int TemplateId { get; set; }

    public Dictionary<string, string> Parameters { get; set; } = new();
}
