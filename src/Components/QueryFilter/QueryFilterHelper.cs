using System.Linq.Expressions;
using Velranex.Core.Shared.General;
using Velranex.Reporting.Models.Query.QueryCondition;
using Velranex.Reporting.Shared;

namespace Velranex.Reporting.Views.Components.QueryFilter;

/// <summary>
///     A static class providing helper methods for query filters.
/// </summary>
public static class QueryFilterHelper
{
    /// <summary>
    ///     A dictionary mapping ParameterValueType to InputVariableType.
    /// </summary>
    private static readonly Dictionary<ParameterValueType, InputVariableType> queryParameterType = new()
    {
        { ParameterValueType.Boolean,  InputVariableType.Boolean},
        { ParameterValueType.Integer, InputVariableType.Integer},
        { ParameterValueType.Decimal, InputVariableType.Decimal},
        { ParameterValueType.Char, InputVariableType.SingleChar},
        { ParameterValueType.String, InputVariableType.String},
        { ParameterValueType.Time, InputVariableType.Time},
        { ParameterValueType.DateTime, InputVariableType.DateTime},
        { ParameterValueType.Date, InputVariableType.Date},
    };

    /// <summary>
    ///     A dictionary providing initial values for different ParameterValueType.
    /// </summary>
    private static readonly Dictionary<ParameterValueType, object> initialValues = new()
    {
        { ParameterValueType.Boolean, false},
        { ParameterValueType.Integer, 0L},
        { ParameterValueType.Decimal, 0.0M},
        { ParameterValueType.Char, ' '},
        { ParameterValueType.String, string.Empty},
        { ParameterValueType.Time, DateTime.Now},
        { ParameterValueType.DateTime, DateTime.Now},
        { ParameterValueType.Date, DateTime.Now},
        {ParameterValueType.Array, QueryOperator.Equals }
    };

    /// <summary>
    ///     A dictionary mapping different types of query filters to their corresponding components.
    /// </summary>
    private static readonly Dictionary<Type, Type> queryFilterComponents = new()
    {
        { typeof(NoFilterDto), typeof(NoFilterComponent) },
        { typeof(OperationDto), typeof(QueryOperationComponent) },
        { typeof(SavedConditionDto), typeof(QueryConditionComponent) }
    };

    /// <summary>
    ///     Gets the component type for a given query filter type.
    /// </summary>
    /// <param name="filterType">The type of the query filter.</param>
    /// <returns>The component type associated with the query filter type.</returns>
    public static Type GetComponentTypeForQueryFilter(Type filterType)
    {
        // Matches the exact runtime type only. Any other type, including a subclass of these
        // three, throws KeyNotFoundException.
        return queryFilterComponents[filterType];
    }

    /// <summary>
    ///     Gets the initial value for a given query parameter.
    /// </summary>
    /// <param name="queryParameter">The query parameter for which to get the initial value.</param>
    /// <returns>The initial value for the query parameter.</returns>
    public static object GetInitialValue(ConditionParameter queryParameter)
    {
        // The date and time defaults are taken now, not from the table, which holds the moment the
        // class was initialized. Integer defaults to a long 0, not an int. A value type absent
        // from the table throws KeyNotFoundException.
        return initialValues[queryParameter.ValueType] is DateTime ? DateTime.Now : initialValues[queryParameter.ValueType];
    }

    /// <summary>
    ///     Gets the input variable type for a given query parameter.
    /// </summary>
    /// <param name="queryParameter">The query parameter for which to get the type.</param>
    /// <returns>The InputVariableType for the query parameter.</returns>
    public static InputVariableType GetQueryParameterType(ConditionParameter queryParameter)
    {
        // ParameterValueType.Array has no entry in this map, so it throws KeyNotFoundException, as
        // does any other unmapped type.
        return queryParameterType[queryParameter.ValueType];
    }

    /// <summary>
    ///     Checks if a query filter is valid.
    /// </summary>
    /// <param name="generatedQueryTree">The generated query tree to check.</param>
    /// <returns>True if the query filter is valid, otherwise false.</returns>
    public static bool QueryFilterIsValid(QueryFilterDto generatedQueryTree)
    {
        // A tree with no operator nodes, such as a single condition or a NoFilterDto, gives an
        // empty sequence and counts as valid. Example: And(condition, Or(condition, NoFilterDto))
        // is invalid because the inner Or has an empty slot.
        var entryOperators = GetEntryQueryOperators(generatedQueryTree);
        return entryOperators.All(op => 
            (op.OperationType ==  OperationType.And || op.OperationType ==  OperationType.Or)  &&
            op.Elements.Count == 2 &&
            op.Elements[0] is not NoFilterDto &&
            op.Elements[1] is not NoFilterDto
        );
    }

    /// <summary>
    ///     Gets all entry query operators from a generated query tree.
    /// </summary>
    /// <param name="generatedQueryTree">The generated query tree from which to get the entry query operators.</param>
    /// <returns>An enumerable of OperationDto representing the entry query operators.</returns>
    public static IEnumerable<OperationDto> GetEntryQueryOperators(QueryFilterDto generatedQueryTree)
    {
        // Pre-order walk: each operator is yielded before its descendants. Non-operator nodes
        // yield nothing and end that branch.
        if (generatedQueryTree is OperationDto op)
        {
            yield return op;
            foreach (var element in op.Elements)
            {
                foreach (var innerOperator in GetEntryQueryOperators(element))
                {
                    yield return innerOperator;
                }
            }
        }
    }
}
