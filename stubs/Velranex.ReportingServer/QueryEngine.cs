// Stand-in for the reporting server: evaluates target trees, conditions and precompiled reports over data.json.
using System.Globalization;
using Newtonsoft.Json.Linq;
using Velranex.Core.Models.Technical.Query;
using Velranex.Core.Shared.General;
using Velranex.Reporting.Models.Common;
using Velranex.Reporting.Models.Query;
using Velranex.Reporting.Models.Query.QueryCondition;
using Velranex.Reporting.Models.Reporting;
using Velranex.Reporting.Shared;

namespace Velranex.ReportingServer;

/// <summary>One output column: its property path and caption, and the child targets leading from a root row to it.</summary>
internal record QueryColumn(string Path, LocalizedString? Caption, Target Owner, IReadOnlyList<TargetConnection> Chain);

internal class QueryEngine(ReportingData data)
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>Root entities that pass the root condition, sorted by the root orderings.</summary>
    public List<JObject> Rows(Target root) =>
        Sort(data.Entities(root.QueryTypeName, root.TemplateId).Where(e => Passes(e, root.Condition)), root).ToList();

    public static IEnumerable<T> Page<T>(IEnumerable<T> rows, QueryObject? page) =>
        rows.Skip(page?.Offset ?? 0).Take(page?.Limit ?? int.MaxValue);

    /// <summary>Columns in tree order: the target's own, then each child's depth-first.</summary>
    public static IEnumerable<QueryColumn> Columns(Target target, IReadOnlyList<TargetConnection>? chain = null)
    {
        chain ??= [];
        foreach ((string path, LocalizedString caption) in target.ColumnNames)
        {
            yield return new QueryColumn(path, caption, target, chain);
        }
        foreach (TargetConnection child in target.Children)
        {
            foreach (QueryColumn column in Columns(child, [.. chain, child]))
            {
                yield return column;
            }
        }
    }

    /// <summary>Puts the column lists onto the target tree (same shape), so the tree alone describes the output.</summary>
    public static void ApplyColumns(Target target, TargetColumnList? columns)
    {
        target.ColumnNames = columns?.Properties ?? new();
        for (int i = 0; i < target.Children.Count; i++)
        {
            ApplyColumns(target.Children[i], columns != null && i < columns.Children.Count ? columns.Children[i] : null);
        }
    }

    /// <summary>A root column's value, or for a child column the array of the values of all entities joined to the row.</summary>
    public JToken? Value(JObject row, QueryColumn column)
    {
        if (column.Chain.Count == 0)
        {
            return Read(row, column.Path);
        }
        IEnumerable<JObject> joined = [row];
        foreach (TargetConnection child in column.Chain)
        {
            joined = joined.SelectMany(e => Join(e, child)).ToList();
        }
        return new JArray(joined.Select(e => Read(e, column.Path) ?? JValue.CreateNull()));
    }

    /// <summary>Metadata of a property path of a type (and template).</summary>
    public PropertyMeta? Meta(string typeName, int? templateId, string path)
    {
        PropertyMeta? meta = data.Meta(typeName, templateId);
        foreach (string step in path.Split('.'))
        {
            meta = meta?.Properties.GetValueOrDefault(step);
        }
        return meta;
    }

    public string TypeName(QueryColumn column) => Meta(column.Owner.QueryTypeName, column.Owner.TemplateId, column.Path)?.TypeName ?? string.Empty;

    public Spreadsheet Spreadsheet(Target root, IEnumerable<JObject> rows)
    {
        List<QueryColumn> columns = Columns(root).ToList();
        return new Spreadsheet
        {
            Header = columns.Select(c => new SpreadsheetColumn { Name = c.Caption, PropertyPath = c.Path, TypeName = TypeName(c) }).ToList(),
            Rows = rows.Select(r => columns.Select(c => (object?)Value(r, c)).ToList()).ToList()
        };
    }

    public ComplexQuery Complex(Target target, IEnumerable<JObject> entities) => new()
    {
        QueryTypeName = target.QueryTypeName,
        Records = entities.Select(e => new ComplexQueryRecord
        {
            Values = target.ColumnNames.Keys.ToDictionary(k => k, k => (object?)Read(e, k)),
            Children = target.Children.Select(c => Complex(c, Join(e, c))).ToList()
        }).ToList()
    };

    /// <summary>Entities of the child joined to the parent through the child's connection, filtered and sorted by the child.</summary>
    public IEnumerable<JObject> Join(JObject parent, TargetConnection child)
    {
        DataConnection connection = data.Connections.First(c => c.EntryId == child.ConnectionId);
        string? key = Text(Plain(Read(parent, connection.LeftKey)));
        return Sort(data.Entities(connection.RightSideTypeName, child.TemplateId)
            .Where(e => key != null && Text(Plain(Read(e, connection.RightKey))) == key && Passes(e, child.Condition)), child);
    }

    /// <summary>Sorts by the target's orderings (lowest Cardinality first), each naming a property path.</summary>
    private static IEnumerable<JObject> Sort(IEnumerable<JObject> entities, Target target)
    {
        IOrderedEnumerable<JObject>? sorted = null;
        IComparer<JToken?> comparer = Comparer<JToken?>.Create((a, b) => CompareValues(Plain(a), Plain(b)));
        foreach (Ordering ordering in (target.Orderings ?? []).OrderBy(o => o.Cardinality))
        {
            Func<JObject, JToken?> key = e => Read(e, ordering.PropertyName);
            bool descending = ordering.Direction == OrderDirection.Descending;
            sorted = sorted == null
                ? (descending ? entities.OrderByDescending(key, comparer) : entities.OrderBy(key, comparer))
                : (descending ? sorted.ThenByDescending(key, comparer) : sorted.ThenBy(key, comparer));
        }
        return sorted ?? entities;
    }

    public static JToken? Read(JObject entity, string path)
    {
        JToken? token = entity;
        foreach (string step in path.Split('.'))
        {
            token = (token as JObject)?[step];
        }
        return token;
    }

    public bool Passes(JObject entity, QueryFilterDto? filter) => filter switch
    {
        OperationDto { OperationType: OperationType.Or } or => or.Elements.Any(e => Passes(entity, e)),
        OperationDto and => and.Elements.All(e => Passes(entity, e)),
        SavedConditionDto saved => Test(entity, saved),
        _ => true
    };

    /// <summary>Compares the condition's property with the given parameter values (by position; missing or null: the default).</summary>
    private bool Test(JObject entity, SavedConditionDto saved)
    {
        DataCondition condition = data.Conditions.First(c => c.EntryId == saved.Identifier);
        List<object?> values = condition.Parameters.Select((p, i) => (i < saved.Parameters.Count ? saved.Parameters[i] : null) ?? p.Value).ToList();
        int operatorIndex = condition.Parameters.FindIndex(p => p.ValueType == ParameterValueType.QueryOperator);
        int valueIndex = condition.Parameters.FindIndex(p => p.ValueType != ParameterValueType.QueryOperator);
        QueryOperator op = operatorIndex >= 0 && Enum.TryParse(Text(Plain(values[operatorIndex])), true, out QueryOperator chosen) ? chosen : condition.Operator;
        return valueIndex < 0
            ? Matches(Read(entity, condition.Property), op, ParameterValueType.String, condition.Value)
            : Matches(Read(entity, condition.Property), op, condition.Parameters[valueIndex].ValueType, values[valueIndex]);
    }

    /// <summary>Precompiled report rows: the source's entities that pass every parameter's filter.</summary>
    public IEnumerable<JObject> Precompiled(DataPrecompiledTemplate template, Dictionary<string, string> parameters) =>
        data.Entities(template.Source, null).Where(e => template.Filters.All(f =>
            parameters.TryGetValue(f.Key, out string? text) && template.Parameters.TryGetValue(f.Key, out ConditionParameter? p)
            && Matches(Read(e, f.Value.Property), f.Value.Operator, p.ValueType, ParseParameter(p.ValueType, text))));

    /// <summary>An array matches when one of its elements does.</summary>
    public static bool Matches(JToken? actual, QueryOperator op, ParameterValueType type, object? expected)
    {
        if (actual is JArray array)
        {
            return array.Any(a => Matches(a, op, type, expected));
        }
        object? left = Plain(actual), right = Plain(expected);
        if (op == QueryOperator.Contains)
        {
            return Text(left) is string l && Text(right) is string r && l.Contains(r, StringComparison.OrdinalIgnoreCase);
        }
        int? compared = CompareAs(type, left, right);
        return compared != null && op switch
        {
            QueryOperator.NotEqual => compared != 0,
            QueryOperator.GreaterThan => compared > 0,
            QueryOperator.GreaterThanOrEqual => compared >= 0,
            QueryOperator.LessThan => compared < 0,
            QueryOperator.LessThanOrEqual => compared <= 0,
            _ => compared == 0
        };
    }

    /// <summary>Compares as the parameter type says: numbers as decimal, dates, date parts, times of day, booleans, else text ignoring case.</summary>
    private static int? CompareAs(ParameterValueType type, object? left, object? right) => type switch
    {
        ParameterValueType.Integer or ParameterValueType.Decimal or ParameterValueType.Double or ParameterValueType.Int => Compare(ToDecimal(left), ToDecimal(right)),
        ParameterValueType.Date or ParameterValueType.QueryDateTime => Compare(ToDate(left)?.Date, ToDate(right)?.Date),
        ParameterValueType.DateTime => Compare(ToDate(left), ToDate(right)),
        ParameterValueType.Time or ParameterValueType.QueryTime => Compare(ToTime(left), ToTime(right)),
        ParameterValueType.Boolean or ParameterValueType.Bool => Compare(ToBool(left), ToBool(right)),
        _ => Text(left) is string l && Text(right) is string r ? string.Compare(l, r, StringComparison.OrdinalIgnoreCase) : null
    };

    private static int? Compare<T>(T? a, T? b) where T : struct, IComparable<T> => a is T x && b is T y ? x.CompareTo(y) : null;

    /// <summary>Ordering of plain values: nulls first, then as numbers, dates or booleans when both are, else as text.</summary>
    private static int CompareValues(object? a, object? b) =>
        a == null || b == null ? (a == null ? (b == null ? 0 : -1) : 1)
        : a is DateTime || b is DateTime ? Compare(ToDate(a), ToDate(b)) ?? 0
        : a is bool || b is bool ? Compare(ToBool(a), ToBool(b)) ?? 0
        : a is not string && b is not string ? Compare(ToDecimal(a), ToDecimal(b)) ?? 0
        : string.Compare(Text(a), Text(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>A precompiled parameter string as its type's value: invariant culture first, then the current one.</summary>
    private static object? ParseParameter(ParameterValueType type, string text) => type switch
    {
        ParameterValueType.Bool => bool.TryParse(text, out bool b) ? b : null,
        ParameterValueType.Double or ParameterValueType.Decimal or ParameterValueType.Int => ParseDecimal(text),
        ParameterValueType.DateTime => ParseDate(text),
        ParameterValueType.Guid => Guid.TryParse(text, out Guid g) ? g : null,
        _ => text
    };

    /// <summary>The value a JSON token holds; a LocalizedString object as its text, an array as its joined texts.</summary>
    public static object? Plain(object? value) => value switch
    {
        JValue v => v.Value,
        JObject o => LocalizedText(o),
        JArray a => string.Join(", ", a.Select(x => Text(Plain(x)))),
        _ => value
    };

    public static string? LocalizedText(JObject o) => (string?)(o["en"] ?? o.Properties().FirstOrDefault()?.Value);

    public static string? Text(object? value) => value switch
    {
        null => null,
        DateTime d => d.ToString("yyyy-MM-dd", Invariant),
        IFormattable f => f.ToString(null, Invariant),
        _ => value.ToString()
    };

    private static decimal? ToDecimal(object? value) => value switch
    {
        decimal or double or float or long or int or short or byte => Convert.ToDecimal(value, Invariant),
        string s => ParseDecimal(s),
        _ => null
    };

    private static decimal? ParseDecimal(string s) =>
        decimal.TryParse(s, NumberStyles.Float, Invariant, out decimal d) || decimal.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out d) ? d : null;

    private static DateTime? ToDate(object? value) => value switch
    {
        DateTime d => d,
        DateTimeOffset o => o.DateTime,
        string s => ParseDate(s),
        _ => null
    };

    private static DateTime? ParseDate(string s) =>
        DateTime.TryParse(s, Invariant, DateTimeStyles.None, out DateTime d) || DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out d) ? d : null;

    private static TimeSpan? ToTime(object? value) => value switch
    {
        TimeSpan t => t,
        string s when TimeSpan.TryParse(s, Invariant, out TimeSpan t) => t,
        _ => ToDate(value)?.TimeOfDay
    };

    private static bool? ToBool(object? value) => value switch
    {
        bool b => b,
        string s => bool.TryParse(s, out bool b) ? b : null,
        long l => l != 0,
        _ => null
    };
}
