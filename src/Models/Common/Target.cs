using Velranex.Core.Shared.General;
using Velranex.Reporting.Models.Query;
using Velranex.Reporting.Shared;

namespace Velranex.Reporting.Models.Common;

/// <summary>
/// One node of a query: the type it reads, the columns it outputs, its filter, its sorts and the
/// joined child targets. Targets are used as dictionary keys by reference.
/// </summary>
public class Target
{
    public string QueryTypeName { get; set; } = string.Empty;

    /// <summary>
    /// Template of a dynamic type; null for other types.
    /// </summary>
    public int? TemplateId { get; set; }

    public LocalizedString TargetDisplayName { get; set; } = new();

    /// <summary>
    /// Selected columns by property path, with their caption (null for none).
    /// </summary>
    public Dictionary<string, LocalizedString> ColumnNames { get; set; } = new();

    public QueryFilterDto Condition { get; set; } = new NoFilterDto();

    public List<Ordering>? Orderings { get; set; }

    public List<TargetConnection> Children { get; set; } = new();
}

/// <summary>
/// The root target of a query.
/// </summary>
public class MultiTarget : Target
{
    public string TypeName { get; set; } = string.Empty;
}

/// <summary>
/// A child target, joined to its parent through a connection.
/// </summary>
public class TargetConnection : Target
{
    public int ConnectionId { get; set; }
}

/// <summary>
/// Snapshot of the columns and orderings of a target tree, in the shape of that tree.
/// </summary>
public class TargetColumnList
{
    public Dictionary<string, LocalizedString> Properties { get; set; } = new();

    public List<Ordering>? Orderings { get; set; }

    public List<TargetColumnList> Children { get; set; } = new();
}
