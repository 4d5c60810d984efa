using Velranex.Core.Interfaces.Services;
using Velranex.Core.Shared.General;
using Velranex.Core.Views.Components.General;
using Velranex.Reporting.Models.Query.QueryCondition;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace Velranex.Reporting.Views.Components.QueryFilter;

/// <summary>
/// Component to display a parameter of type list of local values
/// </summary>
public class QueryConditionLocalSelectComponent : ComponentBase
{
  /// <summary>
  /// Service to localize strings
  /// </summary>
  [Inject]
  private ILocalizationService LocalizationService { get; set; } = default!;

  /// <summary>
  /// The parameter to display
  /// </summary>
  [Parameter, EditorRequired]
  public LocalListConditionParameter ConditionParameter { get; set; } = default!;

  /// <summary>
  /// The parameter index to update
  /// </summary>
  [Parameter]
  public int ParameterIndex { get; set; }

  /// <summary>
  /// Is called when the condition parameter should be changed
  /// </summary>
  [Parameter, EditorRequired]
  public EventCallback<(int Index, object? Value)> ConditionParameterUpdated { get; set; }

  /// <summary>
  /// Change the selected item
  /// </summary>
  /// <param name="input">The new elemenet</param>
  private async Task ChangeValue(object? input)
  {
    // The parameter is changed in place before the parent is notified, so the parent receives the
    // already updated value together with its index.
    this.ConditionParameter.Value = input;
    await this.ConditionParameterUpdated.InvokeAsync((this.ParameterIndex, this.ConditionParameter.Value));
  }

  /// <summary>
  /// Build the selection of the local values
  /// </summary>
  /// <param name="builder">The render tree builder</param>
  protected override void BuildRenderTree(RenderTreeBuilder builder)
  {
    builder.OpenComponent<Autocomplete<object, SelectableItem>>(0);
    builder.AddAttribute(1, "Variant", Variant.Outlined);
    builder.AddAttribute(2, "Margin", Margin.Dense);
    builder.AddAttribute(3, "HelperText", this.LocalizationService.GetStringOrDefault(this.ConditionParameter.Description, string.Empty));
    // The local elements are passed as the fixed option list; only these values can be picked.
    builder.AddAttribute(4, "Items", this.ConditionParameter.Elements);
    // The selection is matched against items through ValuePropertySelector, so Value holds an
    // item's Value, not the item itself.
    builder.AddAttribute(5, "SelectedValue", this.ConditionParameter.Value);
    builder.AddAttribute(6, "SelectedValueChanged", EventCallback.Factory.Create<object?>(this, this.ChangeValue));
    builder.AddAttribute(7, "SelectionMode", VelranexSelectionMode.Single);
    // Clearing the selection reports a null value through ChangeValue.
    builder.AddAttribute(8, "Clearable", true);
    builder.AddAttribute(9, "ValuePropertySelector", new Func<SelectableItem, object?>(item => item.Value));
    builder.AddAttribute(10, "ToStringFunc", new Func<SelectableItem, string>(item => this.LocalizationService.GetString(item.Name)));
    builder.CloseComponent();
  }
}
