// Stand-in for the host framework Velranex.Core: the query object sent to list services, and its evaluation.
using System.Collections;
using System.Globalization;
using System.Reflection;

namespace Velranex.Core.Models.Technical.Query
{
    public enum FilterType { Equals, Like, Contains, In }

    public enum OrderDirection { Asc = 0, Ascending = 0, Descending = 1 }

    public class QueryFilter
    {
        /// <summary>Property path, dots separating the steps (e.g. "Name.en").</summary>
        public string Property { get; set; } = "";
        public object? Value { get; set; }
        public FilterType Type { get; set; }
        public bool CaseSensitive { get; set; } = true;
    }

    public class QueryOrder
    {
        public string Property { get; set; } = "";
        public OrderDirection Direction { get; set; }
    }

    /// <summary>Filters (all must match), then orders, then offset and limit.</summary>
    public class QueryObject
    {
        public int? Offset { get; set; }
        public int? Limit { get; set; }
        public List<QueryFilter> Filters { get; set; } = new();
        public List<QueryOrder> Orders { get; set; } = new();

        public static QueryObject CreateNew() => new();

        public QueryObject AddOffset(int offset) { Offset = offset; return this; }

        public QueryObject AddLimit(int limit) { Limit = limit; return this; }

        public QueryObject AddFilter(string property, object? value, FilterType type = FilterType.Equals, bool caseSensitive = true)
        {
            Filters.Add(new QueryFilter { Property = property, Value = value, Type = type, CaseSensitive = caseSensitive });
            return this;
        }

        /// <summary>A raw "Property=value" filter (compared without regard to case); text without '=' adds nothing.</summary>
        public QueryObject AddFilter(string raw)
        {
            int i = raw.IndexOf('=');
            return i <= 0 ? this : AddFilter(raw[..i].Trim(), raw[(i + 1)..].Trim(), FilterType.Equals, false);
        }

        public QueryObject AddOrder(string property, OrderDirection direction)
        {
            Orders.Add(new QueryOrder { Property = property, Direction = direction });
            return this;
        }
    }

    public static class QueryObjectExtensions
    {
        /// <summary>
        /// Applies the query to a sequence. Values are compared by their invariant string forms, so a
        /// value that went through JSON (long, string, JToken) still matches the entity's own value.
        /// </summary>
        public static IEnumerable<T> Apply<T>(this QueryObject? query, IEnumerable<T> source)
        {
            if (query == null)
            {
                return source.ToList();
            }
            foreach (QueryFilter filter in query.Filters)
            {
                source = source.Where(x => Matches(Read(x, filter.Property), filter));
            }
            IOrderedEnumerable<T>? ordered = null;
            IComparer<object?> comparer = Comparer<object?>.Create(Compare);
            foreach (QueryOrder order in query.Orders)
            {
                Func<T, object?> key = x => Read(x, order.Property);
                bool desc = order.Direction == OrderDirection.Descending;
                ordered = ordered == null
                    ? (desc ? source.OrderByDescending(key, comparer) : source.OrderBy(key, comparer))
                    : (desc ? ordered.ThenByDescending(key, comparer) : ordered.ThenBy(key, comparer));
            }
            source = ordered ?? source;
            if (query.Offset > 0)
            {
                source = source.Skip(query.Offset.Value);
            }
            if (query.Limit.HasValue)
            {
                source = source.Take(query.Limit.Value);
            }
            return source.ToList();
        }

        private static object? Read(object? value, string path)
        {
            foreach (string step in path.Split('.', StringSplitOptions.RemoveEmptyEntries))
            {
                value = Member(value, step);
            }
            return value;
        }

        private static object? Member(object? value, string name)
        {
            if (value == null)
            {
                return null;
            }
            if (value is IDictionary dictionary)
            {
                return dictionary.Contains(name) ? dictionary[name] : null;
            }
            Type type = value.GetType();
            // A string indexer (e.g. a JSON object) comes before properties of the container itself.
            PropertyInfo? indexer = type.GetProperty("Item", [typeof(string)]);
            if (indexer != null)
            {
                return indexer.GetValue(value, [name]);
            }
            PropertyInfo? property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            return property?.GetIndexParameters().Length == 0 ? property.GetValue(value) : null;
        }

        private static bool Matches(object? actual, QueryFilter filter)
        {
            StringComparison comparison = filter.CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            List<string?> candidates = Texts(actual).ToList();
            switch (filter.Type)
            {
                case FilterType.In:
                    List<string?> allowed = Texts(filter.Value).ToList();
                    return candidates.Any(c => allowed.Any(a => string.Equals(c, a, comparison)));
                case FilterType.Like:
                case FilterType.Contains:
                    string part = Text(filter.Value) ?? "";
                    return candidates.Any(c => c != null && c.Contains(part, comparison));
                default:
                    string? expected = Text(filter.Value);
                    return candidates.Any(c => string.Equals(c, expected, comparison));
            }
        }

        /// <summary>The texts a value stands for: a dictionary's values, a list's elements, an enum's name and number, else itself.</summary>
        private static IEnumerable<string?> Texts(object? value)
        {
            value = Unwrap(value);
            if (value is IDictionary dictionary)
            {
                return dictionary.Values.Cast<object?>().Select(Text);
            }
            if (value is IEnumerable list and not string)
            {
                return list.Cast<object?>().Select(e => e?.GetType() is { IsGenericType: true } t && t.GetGenericTypeDefinition() == typeof(KeyValuePair<,>)
                    ? Text(t.GetProperty("Value")!.GetValue(e))
                    : Text(e));
            }
            if (value is Enum e)
            {
                return [e.ToString(), Convert.ToInt64(e).ToString(CultureInfo.InvariantCulture)];
            }
            return [Text(value)];
        }

        /// <summary>A JSON value (Newtonsoft JValue) stands for the value it holds.</summary>
        private static object? Unwrap(object? value) =>
            value?.GetType().Name == "JValue" ? value.GetType().GetProperty("Value")!.GetValue(value) : value;

        private static string? Text(object? value) => Unwrap(value) switch
        {
            null => null,
            DateTime d => d.ToString("O", CultureInfo.InvariantCulture),
            DateTimeOffset d => d.ToString("O", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            var other => other.ToString()
        };

        private static int Compare(object? a, object? b)
        {
            a = Unwrap(a is IDictionary da ? da.Values.Cast<object?>().FirstOrDefault() : a);
            b = Unwrap(b is IDictionary db ? db.Values.Cast<object?>().FirstOrDefault() : b);
            if (a == null || b == null)
            {
                return a == null ? (b == null ? 0 : -1) : 1;
            }
            if (a.GetType() == b.GetType() && a is IComparable comparable)
            {
                return comparable.CompareTo(b);
            }
            if (a is IConvertible && b is IConvertible && decimal.TryParse(Text(a), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal x)
                && decimal.TryParse(Text(b), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal y))
            {
                return x.CompareTo(y);
            }
            return string.Compare(Text(a), Text(b), StringComparison.OrdinalIgnoreCase);
        }
    }
}
