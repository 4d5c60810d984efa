/*
 * Tests, without a server or rendering, of the column tree and the filter helpers.
 * TreeViewColumnData nodes are built over PropertyMeta trees and write their state into a shared
 * MultiTarget: checked leaves become ColumnNames keys by dotted path, and sorted ones become
 * Orderings. So each test builds nodes on one target and then reads the target back. The filter
 * tests call QueryFilterHelper directly on DTO trees built by hand.
 */
using Velranex.Core.Models.Technical.Query;
using Velranex.Core.Shared.General;
using Velranex.Reporting.Models.Common;
using Velranex.Reporting.Models.Query;
using Velranex.Reporting.Models.Query.QueryCondition;
using Velranex.Reporting.Shared;
using Velranex.Reporting.Views.Components.Columns;
using Velranex.Reporting.Views.Components.QueryFilter;
using Velranex.Reporting.Views.Helpers;

namespace Velranex.Reporting.Tests;

public class ColumnTreeAndFilterRulesTests
{
    /// <summary>
    /// A queryable leaf; CanBeQueried decides whether a property appears as a tree child at all.
    /// </summary>
    private static PropertyMeta Leaf(string type = "String") => new() { TypeName = type, CanBeQueried = true };

    /// <summary>
    /// Two queryable leaves plus Hidden, which lacks CanBeQueried and is left out of the tree, so
    /// only Street and City are expected as children.
    /// </summary>
    private static PropertyMeta Address() => new()
    {
        TypeName = "Address",
        Properties = { ["Street"] = Leaf(), ["City"] = Leaf(), ["Hidden"] = new PropertyMeta { TypeName = "String" } }
    };

    [Fact]
    public void CheckingAParentSelectsItsLeavesAndALeafUncheckLeavesAPartialSelection()
    {
        MultiTarget target = new();
        TreeViewColumnData address = new(target, null!, Address(), "Address");
        // A LocalizedString counts as one column even though its meta has a queryable "en"
        // property, so HasChild is false.
        TreeViewColumnData name = new(target, null!, new PropertyMeta { TypeName = "LocalizedString", CanBeQueried = true, Properties = { ["en"] = Leaf() } }, "Name");

        Assert.Equal(["Street", "City"], address.Children.Select(c => c.PropertyName));
        Assert.False(name.HasChild);

        address.SetChecked(true);
        // Checking the parent writes one key per visible leaf, each as its full path, and no key
        // for the parent itself.
        Assert.Equal(["Address.Street", "Address.City"], target.ColumnNames.Keys);

        address.Children.First().SetChecked(false);
        Assert.False(address.IsChecked);
        Assert.True(address.HasPartialChildSelection());
        Assert.Equal(["Address.City"], target.ColumnNames.Keys);
        // The count follows ColumnNames: one key is left, so the sum is 1.
        Assert.Equal(1, target.GetSumOfSelectedColumns());

        // A saved column starts checked when the tree is built again.
        Assert.True(new TreeViewColumnData(target, null!, Address(), "Address").Children.Last().IsChecked);

        // A group whose first child is saved and a later one not is built partly, not fully, checked.
        TreeViewColumnData rebuilt = new(new MultiTarget { ColumnNames = { ["Address.Street"] = new LocalizedString() } }, null!, Address(), "Address");
        Assert.False(rebuilt.IsChecked);
        Assert.True(rebuilt.HasPartialChildSelection());
    }

    [Fact]
    public void SortCyclesThroughAscendingDescendingAndNoneAndUncheckingDropsIt()
    {
        MultiTarget target = new();
        TreeViewColumnData street = new(target, null!, Leaf(), "Street");
        TreeViewColumnData city = new(target, null!, Leaf(), "City");
        street.SetChecked(true);
        city.SetChecked(true);

        // Cardinality records the order in which columns got a sort: Street was clicked first and
        // gets 1, City gets 2.
        street.OrderDirectionChanged();
        city.OrderDirectionChanged();
        Assert.Equal(OrderDirection.Ascending, street.OrderDirection);
        Assert.Equal([1, 2], target.Orderings!.Select(o => o.Cardinality));

        street.OrderDirectionChanged();
        Assert.Equal(OrderDirection.Descending, street.OrderDirection);
        street.OrderDirectionChanged();
        Assert.Null(street.OrderDirection);

        // Unchecking City removes its ordering too, and with Street already back at none,
        // Orderings ends up empty.
        city.SetChecked(false);
        Assert.Empty(target.Orderings!);

        // Columns of one name under different parents keep their own sort, sent by full path.
        TreeViewColumnData billing = new(target, null!, new PropertyMeta { TypeName = "Address", Properties = { ["Street"] = Leaf() } }, "Billing");
        TreeViewColumnData billingStreet = billing.Children.Single();
        billingStreet.SetChecked(true);
        billingStreet.OrderDirectionChanged();
        // Street starts again from none, so these two clicks leave it Descending while
        // Billing.Street stays Ascending; its ordering comes after Billing.Street's because it was
        // added later.
        street.OrderDirectionChanged();
        street.OrderDirectionChanged();
        Assert.Equal(OrderDirection.Ascending, billingStreet.OrderDirection);
        Assert.Equal(["Billing.Street", "Street"], target.Orderings!.Select(o => o.PropertyName));
    }

    [Fact]
    public void SelectedColumnsAreCountedOverTheWholeTargetTree()
    {
        // Columns on three levels: 1 on the root, 2 on its child and 1 on the grandchild, 4 in
        // all. GetTargets walks the same tree and includes the root, so it yields 3 targets.
        MultiTarget root = new() { ColumnNames = { ["A"] = new LocalizedString() } };
        TargetConnection child = new() { ColumnNames = { ["B"] = new LocalizedString(), ["C"] = new LocalizedString() } };
        child.Children.Add(new TargetConnection { ColumnNames = { ["D"] = new LocalizedString() } });
        root.Children.Add(child);

        Assert.Equal(4, root.GetSumOfSelectedColumns());
        Assert.Equal(3, root.GetTargets().Count());
    }

    [Fact]
    public void AFilterTreeIsValidOnlyWhenEveryOperationHoldsTwoFilledElements()
    {
        SavedConditionDto condition = new() { Identifier = 1 };
        // An OR with only one filled element, since NoFilterDto counts as empty inside an
        // operation even though it is valid on its own.
        OperationDto inner = new() { OperationType = OperationType.Or, Elements = [condition, new NoFilterDto()] };

        Assert.True(QueryFilterHelper.QueryFilterIsValid(new NoFilterDto()));
        Assert.True(QueryFilterHelper.QueryFilterIsValid(new OperationDto { Elements = [condition, condition] }));
        // Validity is checked through the nesting: the outer operation is fine, but its inner OR
        // is not.
        Assert.False(QueryFilterHelper.QueryFilterIsValid(new OperationDto { Elements = [condition, inner] }));
        // Three elements fail as well, because an operation must hold exactly two.
        Assert.False(QueryFilterHelper.QueryFilterIsValid(new OperationDto { Elements = [condition, condition, condition] }));
        // GetEntryQueryOperators lists the root operation first and then the nested ones, without
        // conditions, so skipping one leaves only inner.
        Assert.Equal([inner], QueryFilterHelper.GetEntryQueryOperators(new OperationDto { Elements = [condition, inner] }).Skip(1));
    }

    [Fact]
    public void EachFilterAndParameterKindHasItsEditorAndInitialValue()
    {
        Assert.Equal(typeof(NoFilterComponent), QueryFilterHelper.GetComponentTypeForQueryFilter(typeof(NoFilterDto)));
        Assert.Equal(typeof(QueryOperationComponent), QueryFilterHelper.GetComponentTypeForQueryFilter(typeof(OperationDto)));
        Assert.Equal(typeof(QueryConditionComponent), QueryFilterHelper.GetComponentTypeForQueryFilter(typeof(SavedConditionDto)));

        // An integer parameter starts at 0, as a long.
        Assert.Equal(0L, QueryFilterHelper.GetInitialValue(new ConditionParameter { ValueType = ParameterValueType.Integer }));
        Assert.Equal(InputVariableType.SingleChar, QueryFilterHelper.GetQueryParameterType(new ConditionParameter { ValueType = ParameterValueType.Char }));
        // Array is not among the kinds GetQueryParameterType maps, so the call throws
        // KeyNotFoundException.
        Assert.Throws<KeyNotFoundException>(() => QueryFilterHelper.GetQueryParameterType(new ConditionParameter { ValueType = ParameterValueType.Array }));
    }
}
