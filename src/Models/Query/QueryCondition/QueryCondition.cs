using Velranex.Core.Shared.General;

namespace Velranex.Reporting.Models.Query.QueryCondition;

/// <summary>
/// A saved condition of a type (and template) with the parameters a user fills in.
/// </summary>
public class QueryCondition
{
    public int EntryId { get; set; }

    public LocalizedString Name { get; set; } = new();

    public string TargetTypeName { get; set; } = string.Empty;

    public int? TemplateId { get; set; }

    public List<ConditionParameter> Parameters { get; set; } = new();

    /// <summary>
    /// Copy whose parameters can be changed without touching this condition.
    /// </summary>
    public QueryCondition Clone()
    {
        QueryCondition copy = (QueryCondition)MemberwiseClone();
        copy.Parameters = Parameters.Select(p => p.Clone()).ToList();
        return copy;
    }
}

public class ConditionParameter
{
    public LocalizedString Name { get; set; } = new();

    public LocalizedString? Description { get; set; }

    public ParameterValueType ValueType { get; set; }

    public object? Value { get; set; }

    public ConditionParameter Clone() => (ConditionParameter)MemberwiseClone();
}

/// <summary>
/// A parameter whose value is picked from a remote list (base data, users or user roles).
/// </summary>
public class RemoteListConditionParameter : ConditionParameter
{
    public string ItemsSourcePath { get; set; } = string.Empty;

    public RemoteSourceType ItemsSourceType { get; set; }

    public string ItemsLabelField { get; set; } = string.Empty;

    public string ItemsValueField { get; set; } = string.Empty;

    public string? ItemsSourceQuery { get; set; }
}

/// <summary>
/// A parameter whose value is picked from a fixed list.
/// </summary>
public class LocalListConditionParameter : ConditionParameter
{
    public List<SelectableItem> Elements { get; set; } = new();
}

public enum ParameterValueType
{
    Boolean,
    Integer,
    Decimal,
    Char,
    String,
    Time,
    DateTime,
    Date,
    Array,
    QueryOperator,
    QueryDateTime,
    QueryTime,
    Text,
    Bool,
    Double,
    Guid,
    Int,
    ObjectIdEntity
}

public enum RemoteSourceType
{
    BaseData,
    User,
    UserRole
}
