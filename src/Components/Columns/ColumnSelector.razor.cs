/*
 * Shows a tree of the columns that can be queried for one target and lets the user check them,
 * sort them and rename them. Column metadata comes from the report service whenever the target's
 * object, query type name or template id changes, or when Refresh is called. Every check is
 * limited so that no more than fifty columns are selected across the root target. The component
 * registers itself with its parent editor after each render and unregisters on dispose. A
 * shouldRender flag lets it skip renders when its parameters arrive unchanged.
 */
using Velranex.Core.Interfaces.Services;
using Velranex.Core.Models.General.Popup;
using Velranex.Core.Models.Language;
using Velranex.Core.Views.Components.Base;
using Velranex.Core.Views.Components.Language;
using Velranex.Core.Views.ViewLogic;
using Velranex.Reporting.Interfaces;
using Velranex.Reporting.Models.Common;
using Velranex.Reporting.Models.Language;
using Velranex.Reporting.Models.Query;
using Velranex.Reporting.Views.Helpers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace Velranex.Reporting.Views.Components.Columns;

public partial class ColumnSelector : FendaRaComponentBase
{
    [Parameter]
    [EditorRequired]
    public Target Target { get; set; } = null!;

    [Parameter]
    [EditorRequired]
    public Target RootTarget { get; set; } = null!;

    /// <summary>
    /// Upper bound on selected columns summed over RootTarget, not just this selector's Target.
    /// </summary>
    internal const int MAX_COLUMN_NUMBER = 50;
    private bool isExpanded = true;
    /// <summary>
    /// Top-level tree nodes, one for each property kept by RefreshColumnList.
    /// </summary>
    private readonly HashSet<TreeViewColumnData> treeViewColumns = new();
    private bool shouldRender = true;
    /// <summary>
    /// Snapshot of the last loaded target, compared in OnParametersSetAsync to decide whether to
    /// reload.
    /// </summary>
    private int? previousTargetTemplateId;
    private Target previousTarget = null!;
    private string previousTargetQueryTypeName = string.Empty;

    [CascadingParameter]
    public ColumnEditor ParentEditor { get; set; } = null!;

    [Parameter]
    public EventCallback SelectedColumnsChanged { get; set; }


    [Inject]
    private ILocalizationService LocalizationService { get; set; } = null!;

    [Inject]
    private IReportService ReportService { get; set; } = null!;

    [Inject]
    public PopupService PopupService { get; set; } = null!;

    public override void Dispose()
    {
        // Registration is keyed by Target, so this removes the entry that OnAfterRender added.
        ParentEditor.UnRegisterTargetColumnSelector(Target);
        base.Dispose();
    }

    internal async Task Refresh()
    {
        // Updating the snapshot first means a following parameter set with the same values skips a
        // second load.
        previousTarget = Target;
        previousTargetQueryTypeName = Target.QueryTypeName;
        previousTargetTemplateId = Target.TemplateId;
        await RefreshColumnList();
        shouldRender = true;
        StateHasChanged();
    }

    internal void LanguagesChanged()
    {
        shouldRender = true;
        StateHasChanged();
    }

    protected override bool ShouldRender()
    {
        return shouldRender;
    }

    protected override void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);
        // Runs after every render, so registration is repeated each time with the current Target.
        ParentEditor?.RegisterTargetColumnSelector(Target, this);
    }

    protected override async Task OnParametersSetAsync()
    {
        // Target is compared by reference, so the same object with a changed QueryTypeName or
        // TemplateId still triggers a reload.
        if (Target == previousTarget
            && previousTargetQueryTypeName == Target.QueryTypeName
            && previousTargetTemplateId == Target.TemplateId)
        {
            // Nothing changed, so the render that follows this parameter set is skipped.
            shouldRender = false;
            return;
        }

        previousTarget = Target;
        previousTargetQueryTypeName = Target.QueryTypeName;
        previousTargetTemplateId = Target.TemplateId;
        await RefreshColumnList();
        shouldRender = true;
    }

    private async Task RefreshColumnList()
    {
        // On a null result the previous tree is kept unchanged.
        var columnData = await ReportService.GetColumnList(new MultiTarget() { TypeName = Target.QueryTypeName, TemplateId = Target.TemplateId });
        if (columnData != null)
        {
            treeViewColumns.Clear();
            foreach (var propertyMeta in columnData.Properties)
            {
                // A property that cannot be queried is still kept when it has child properties, so
                // it can act as a group node.
                if (!propertyMeta.Value.CanBeQueried && propertyMeta.Value.Properties.Count == 0)
                {
                    continue;
                }

                // A null parent marks the node as top-level.
                var item = new TreeViewColumnData(Target, null, propertyMeta.Value, propertyMeta.Key);
                treeViewColumns.Add(item);
            }
        }
    }

    /// <summary>
    /// MudTreeView takes its items wrapped in TreeItemData.
    /// </summary>
    private static IReadOnlyCollection<TreeItemData<TreeViewColumnData>> ToTreeItems(IEnumerable<TreeViewColumnData> items) =>
        items.Select(item => new TreeItemData<TreeViewColumnData> { Value = item, Expandable = item.HasChild, Expanded = item.IsExpanded }).ToList();

    /// <summary>
    /// The flag is set so that the render Blazor runs after this event handler is not suppressed.
    /// </summary>
    private void ExpandedChanged(bool value, TreeViewColumnData item)
    {
        shouldRender = true;
        item.IsExpanded = value;
    }


    /// <summary>
    /// Example: with 40 columns selected and 12 unchecked selectable descendants in this tree, 52
    /// exceeds 50, so nothing is checked and an error dialog is shown.
    /// </summary>
    private async Task SelectAll()
    {
        //first checks if the number of columns in all exceeds the maximum number off columns

        //sum of the columns that are selected and of those that will be added
        if (treeViewColumns.Select(item => item.GetAllSelectableDescenants().Count(d => !d.IsChecked)).Sum() + RootTarget.GetSumOfSelectedColumns() > MAX_COLUMN_NUMBER)
        {
            PopupService.ShowMessageDialog<ReportingLanguageModel>(DialogType.Error, x => x.QueryEditor.MaxColumnCount, MAX_COLUMN_NUMBER);
            shouldRender = true;
            return;
        }

        //Select all columns
        foreach (TreeViewColumnData item in treeViewColumns)
        {
            item.SetChecked(true);
        }
        shouldRender = true;
        // Lets the owner react to the new selection.
        await SelectedColumnsChanged.InvokeAsync();
    }

    private async Task DeSelectAll()
    {
        // Deselecting has no limit, so no count check is needed.
        foreach (TreeViewColumnData item in treeViewColumns)
        {
            item.SetChecked(false);
        }
        shouldRender = true;
        await SelectedColumnsChanged.InvokeAsync();
    }

    private async Task ColumnOrderingChanged(TreeViewColumnData item)
    {
        shouldRender = true;
        // The flag is set first so the changed sort direction is drawn even if the callback
        // rerenders.
        item.OrderDirectionChanged();
        await SelectedColumnsChanged.InvokeAsync();
    }


    /// <summary>
    /// Example: with 40 selected, a parent with 10 unchecked descendants reaches exactly 50 and is
    /// allowed, but with 50 selected any leaf is refused.
    /// </summary>
    private async Task CheckedChanged(bool? value, TreeViewColumnData item)
    {
        // A null value from the checkbox carries no checked state to apply, so it is ignored.
        if (value == null)
        {
            return;
        }
        if (value.HasValue && value.Value)
        {
            // A parent node adds all its unselected descendants at once, so the check uses the sum
            // and allows exactly fifty; a leaf adds one column, so it is refused once fifty are
            // already selected.
            if ((item.HasChild && item.GetAllSelectableDescenants().Count(d => !d.IsChecked) + RootTarget.GetSumOfSelectedColumns() > MAX_COLUMN_NUMBER)
               || (!item.HasChild && (RootTarget.GetSumOfSelectedColumns()) >= MAX_COLUMN_NUMBER)) 
            {
                PopupService.ShowMessageDialog<ReportingLanguageModel>(DialogType.Error, x => x.QueryEditor.MaxColumnCount, MAX_COLUMN_NUMBER);
                shouldRender = true;
                return;
            }
        }

        shouldRender = true;
        // Unchecking skips the limit check above and always applies.
        item.SetChecked(value.Value);
        await SelectedColumnsChanged.InvokeAsync();
    }

    /// <summary>
    /// Toggles edit mode for the display name, and notifies the owner only when editing ends, so
    /// the new name is passed on once.
    /// </summary>
    private async Task DisplayEditingForColumn(TreeViewColumnData item)
    {
        shouldRender = true;
        item.DisplayNameUnderEditing = !item.DisplayNameUnderEditing;
        if (!item.DisplayNameUnderEditing)
        {
            await SelectedColumnsChanged.InvokeAsync();
        }
    }
}
