using Velranex.Reporting.Models.Language;
using Velranex.Reporting.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace Velranex.Reporting.Views.Components.QueryFilter;

/// <summary>
/// Component for a NoFilter
/// </summary>
public class NoFilterComponent : QueryFilterComponentbase
{
  /// <summary>
  /// Item class with a name and the filter
  /// </summary>
  private class ConditionItem
  {
    /// <summary>
    /// The display string of the filter
    /// </summary>
    public required string DisplayName { get; set; }

    /// <summary>
    /// The Filter itself
    /// </summary>
    public required QueryFilterDto QueryFilter { get; set; }
  }

  /// <summary>
  /// The conditions from the database
  /// </summary>
  private readonly HashSet<ConditionItem> conditionItems = [];

  /// <summary>
  /// The currently selected filter
  /// </summary>
  private ConditionItem? selectedConditionItem;

  /// <summary>
  /// Create an object of the right filter type
  /// </summary>
  /// <returns>The interesting object</returns>
  private static QueryFilterDto CreateSavedCondition(int identifier)
  {
    // Only the identifier is stored; the condition is resolved by it later.
    return new SavedConditionDto()
    {
      Identifier = identifier
    };
  }

  /// <summary>
  /// Create an object of the right filter type
  /// </summary>
  /// <returns>The interesting object</returns>
  private static QueryFilterDto CreateOperationDto(OperationType operationType)
  {
    // A new operation starts with two empty placeholder operands that the user fills in
    // afterwards.
    return new OperationDto()
    {
      OperationType = operationType,
      Elements = [new NoFilterDto(), new NoFilterDto()]
    };
  }

  /// <summary>
  /// Load the conditions from the database
  /// </summary>
  protected override void OnParametersSet()
  {
    // Rebuilt on every parameter change, so the list always reflects the current conditions; items
    // are new instances each time, so the previous selection no longer matches any of them by
    // reference.
    this.conditionItems.Clear();
    // The AND and OR entries always come first, ahead of the saved conditions.
    this.conditionItems.Add(new ConditionItem()
    {
      QueryFilter = CreateOperationDto(OperationType.And),
      DisplayName = this.LocalizationService.GetString<ReportingLanguageModel>(x => x.QueryEditor.AndOperator)
    });
    this.conditionItems.Add(new ConditionItem()
    {
      QueryFilter = CreateOperationDto(OperationType.Or),
      DisplayName = this.LocalizationService.GetString<ReportingLanguageModel>(x => x.QueryEditor.OrOperator)
    });

    // Each saved condition from QueryConditions becomes a selectable item referencing it by its
    // entry id.
    this.QueryConditions.ForEach(c => this.conditionItems.Add(new ConditionItem()
    {
      QueryFilter = CreateSavedCondition(c.EntryId),
      DisplayName = this.LocalizationService.GetString(c.Name)
    }));
  }

  /// <summary>
  /// Handle the update of the selected filter
  /// </summary>
  /// <param name="item">The new filter</param>
  private async Task OnValueChanged(ConditionItem item)
  {
    this.selectedConditionItem = item;
    // The chosen item's filter object itself is handed out, not a copy, so selecting the same item
    // twice yields the same instance.
    this.QueryFilter = this.selectedConditionItem.QueryFilter;
    // Notifies the parent, which is expected to replace this no-filter node with the chosen
    // filter.
    await this.QueryFilterChanged.InvokeAsync(this.QueryFilter);
  }

  /// <summary>
  /// Build the tree item holding the filter selection
  /// </summary>
  /// <param name="builder">The render tree builder</param>
  protected override void BuildRenderTree(RenderTreeBuilder builder)
  {
    builder.OpenComponent<MudTreeViewItem<string>>(0);
    builder.AddAttribute(1, "Expanded", true);
    builder.AddAttribute(2, "Style", "overflow-y: hidden; overflow-x: hidden");
    // The tree item's own context is ignored; the body is always the selection list.
    builder.AddAttribute(3, "BodyContent", (RenderFragment<MudTreeViewItem<string>>)(_ => this.RenderSelection));
    builder.CloseComponent();
  }

  /// <summary>
  /// Render the selection of the available filters
  /// </summary>
  /// <param name="builder">The render tree builder</param>
  private void RenderSelection(RenderTreeBuilder builder)
  {
    builder.OpenElement(4, "div");
    builder.AddAttribute(5, "style", "display: grid; grid-template-columns: 1fr auto; align-items: center; width: 100%;");
    builder.OpenComponent<MudSelect<ConditionItem>>(6);
    builder.AddAttribute(7, "ValueChanged", EventCallback.Factory.Create<ConditionItem>(this, this.OnValueChanged));
    builder.AddAttribute(8, "Value", this.selectedConditionItem);
    // Items are shown by their localized display name in the closed select.
    builder.AddAttribute(9, "ToStringFunc", new Func<ConditionItem, string>(item => item.DisplayName));
    builder.AddAttribute(10, "Margin", Margin.Dense);
    builder.AddAttribute(11, "Variant", Variant.Outlined);
    builder.AddAttribute(12, "ChildContent", (RenderFragment)this.RenderConditionItems);
    builder.CloseComponent();
    builder.CloseElement();
  }

  /// <summary>
  /// Render one select item for each available filter
  /// </summary>
  /// <param name="builder">The render tree builder</param>
  private void RenderConditionItems(RenderTreeBuilder builder)
  {
    // Enumeration order of the hash set decides the order of the options in the dropdown.
    foreach (ConditionItem condition in this.conditionItems)
    {
      builder.OpenComponent<MudSelectItem<ConditionItem>>(13);
      builder.AddAttribute(14, "Value", condition);
      builder.AddAttribute(15, "ChildContent", (RenderFragment)(itemBuilder =>
      {
        itemBuilder.OpenComponent<MudText>(16);
        itemBuilder.AddAttribute(17, "GutterBottom", true);
        itemBuilder.AddAttribute(18, "Typo", Typo.body1);
        itemBuilder.AddAttribute(19, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(20, condition.DisplayName)));
        itemBuilder.CloseComponent();
      }));
      builder.CloseComponent();
    }
  }
}
