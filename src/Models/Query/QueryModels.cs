using Velranex.Core.Models.Technical.Query;
using Velranex.Core.Shared.General;

namespace Velranex.Reporting.Models.Query;

/// <summary>
/// Sort of one column; the lowest Cardinality sorts first.
/// </summary>
public class Ordering
{
    public string PropertyName { get; set; } = string.Empty;

    public OrderDirection Direction { get; set; }

    public int Cardinality { get; set; }
}

/// <summary>
/// Metadata of a type or property; Properties holds the nested properties by name.
/// </summary>
public class PropertyMeta
{
    public LocalizedString? DisplayName { get; set; }

    public string TypeName { get; set; } = string.Empty;

    public bool CanBeQueried { get; set; }

    public Dictionary<string, PropertyMeta> Properties { get; set; } = new();
}

/// <summary>
/// A type that a query must contain, with the columns of which it must output at least one.
/// </summary>
public class RequiredOutputTypeAndColumns
{
    public string RequiredTypeName { get; set; } = string.Empty;

    public List<string> RequiredColumnNames { get; set; } = new();
}

/// <summary>
/// The records a target tree matches: per record the values of its columns and, per child target,
/// the joined records.
/// </summary>
public class ComplexQuery
{
    public string QueryTypeName { get; set; } = string.Empty;

    public List<ComplexQueryRecord> Records { get; set; } = new();
}

public class ComplexQueryRecord
{
    public Dictionary<string, object?> Values { get; set; } = new();

    public List<ComplexQuery> Children { get; set; } = new();
}
