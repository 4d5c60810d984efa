namespace Velranex.Reporting.Shared;

/// <summary>
/// A node of a target's filter tree.
/// </summary>
public abstract class QueryFilterDto
{
}

/// <summary>
/// No filter: everything passes.
/// </summary>
public class NoFilterDto : QueryFilterDto
{
}

/// <summary>
/// AND or OR over the elements.
/// </summary>
public class OperationDto : QueryFilterDto
{
    public OperationType OperationType { get; set; }

    public List<QueryFilterDto> Elements { get; set; } = new();
}

/// <summary>
/// A saved condition by its identifier, with the values of its parameters in their order.
/// </summary>
public class SavedConditionDto : QueryFilterDto
{
    public int Identifier { get; set; }

    public List<object?> Parameters { get; set; } = new();
}

public enum OperationType
{
    And,
    Or
}

public enum QueryOperator
{
    Equal,
    Equals = Equal,
    NotEqual,
    GreaterThan,
    GreaterThanOrEqual,
    LessThan,
    LessThanOrEqual,
    Contains
}
