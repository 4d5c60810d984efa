/*
 * Renders one Target as a tree node: its localized display name, then an editor for its condition
 * chosen by the condition's runtime type, then one nested selector for each child target. The
 * conditions on offer are fetched from a cascading parent editor whenever the target instance, its
 * query type name or its template id changes, and rendering is suppressed when none of these
 * changed. The component registers with the parent editor after each render and unregisters on
 * dispose, so the parent can call Refresh or LanguagesChanged to force a re-render. Condition
 * edits change Target.Condition in place and bubble up through QueryFilterChanged.
 */
using Velranex.Core.Interfaces.Services;
using Velranex.Core.Views.Components.Base;
using Velranex.Reporting.Models.Common;
using Velranex.Reporting.Models.Language;
using Velranex.Reporting.Models.Query.QueryCondition;
using Velranex.Reporting.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace Velranex.Reporting.Views.Components.QueryFilter;

public class QueryFilterSelector : FendaRaComponentBase
{
    [Parameter]
    [EditorRequired]
    public Target Target { get; set; }

    [CascadingParameter]
    private QueryFilterEditor ParentEditor { get; set; }

    [Inject]
    private ILocalizationService LocalizationService { get; set; }

    [Parameter]
    public EventCallback<Target> QueryFilterChanged { get; set; }

    /// <summary>
    /// Starts true so the node first appears expanded; the ExpandedChanged callback keeps it in
    /// step with user toggles.
    /// </summary>
    private bool isExpanded = true;
    /// <summary>
    /// Stays empty until conditions are fetched, and for good if no parent editor cascades; while
    /// empty, the warning message is shown instead of an editor.
    /// </summary>
    private List<QueryCondition> conditions = new List<QueryCondition>();

    // Track the previous target and condition to determine if we should re-render
    private string previousTargetQueryTypeName = string.Empty;
    private int? previousTargetTemplateId;
    private Target previousTarget;

    /// <summary>
    /// Read by ShouldRender; OnParametersSetAsync clears it when nothing relevant changed, and
    /// Refresh and LanguagesChanged set it again.
    /// </summary>
    private bool shouldRender = true;

    protected override bool ShouldRender()
    {
        return shouldRender;
    }

    public override void Dispose()
    {
        // The null-conditional call covers a selector placed without a cascading editor, and the
        // current Target tells the parent which selector is going away.
        ParentEditor?.UnRegisterQueryFilterSelector(Target);
        base.Dispose();
    }

    internal async Task Refresh()
    {
        // Recording the snapshot first means a later OnParametersSetAsync with the same values
        // sees no change and does not fetch the conditions a second time.
        previousTarget = Target;
        previousTargetQueryTypeName = Target.QueryTypeName;
        previousTargetTemplateId = Target.TemplateId;

        if (ParentEditor != null)
        {
            conditions = await ParentEditor.UpdateConditionsForTargetQueryType(Target.QueryTypeName, Target.TemplateId);
        }

        // Refresh is called from outside the component's own event flow, so StateHasChanged is
        // needed, and shouldRender must be true first or ShouldRender would block it.
        shouldRender = true;
        StateHasChanged();
    }

    internal void LanguagesChanged()
    {
        // Only re-renders, so the localized display name and the no-condition message are looked
        // up again without reloading conditions.
        shouldRender = true;
        StateHasChanged();
    }

    protected override void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);

        // Runs after every render, not only the first, so the parent receives the registration
        // call repeatedly for the same Target.
        ParentEditor?.RegisterQueryFilterSelector(Target, this);
    }

    protected override async Task OnParametersSetAsync()
    {
        // Checking the name and id as well catches a Target changed in place: the same instance
        // with a new QueryTypeName still reloads the conditions.
        if (Target != previousTarget || previousTargetQueryTypeName != Target.QueryTypeName || previousTargetTemplateId != Target.TemplateId)
        {
            previousTarget = Target;
            previousTargetQueryTypeName = Target.QueryTypeName;
            previousTargetTemplateId = Target.TemplateId;

            if (ParentEditor != null)
            {
                conditions = await ParentEditor.UpdateConditionsForTargetQueryType(Target.QueryTypeName, Target.TemplateId);
            }

            shouldRender = true;
        }
        else
        {
            // A parent re-render that passes the same target with the same name and id skips this
            // node's whole subtree.
            shouldRender = false;
        }
    }

    private async Task OnQueryFilterChanged(QueryFilterDto queryFilterDto)
    {
        // The shared Target is changed directly and the same instance is passed up, so listeners
        // see the new condition on the object they already hold.
        Target.Condition = queryFilterDto;
        await QueryFilterChanged.InvokeAsync(Target);
    }

    private async Task OnQueryFilterRemoved()
    {
        // Resetting to NoFilterDto makes the next render show NoFilterComponent, from which a new
        // filter can be chosen.
        Target.Condition = new NoFilterDto();
        await QueryFilterChanged.InvokeAsync(Target);
    }

    private async Task OnFilterUpdated()
    {
        // The child editor has already changed the condition's contents, so only the notification
        // is needed.
        await QueryFilterChanged.InvokeAsync(Target);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers are fixed constants so the renderer can match elements between
        // renders when diffing.
        builder.OpenComponent<MudTreeViewItem<string>>(0);
        builder.AddAttribute(1, "Expanded", isExpanded);
        builder.AddAttribute(2, "ExpandedChanged", EventCallback.Factory.Create<bool>(this, value => { isExpanded = value; }));
        builder.AddAttribute(3, "BodyContent", (RenderFragment<MudTreeViewItem<string>>)(context => bodyBuilder =>
        {
            bodyBuilder.OpenComponent<MudText>(4);
            bodyBuilder.AddAttribute(5, "Color", Color.Primary);
            bodyBuilder.AddAttribute(6, "Typo", Typo.h5);
            bodyBuilder.AddAttribute(7, "Class", "mr-2");
            bodyBuilder.AddAttribute(8, "ChildContent", (RenderFragment)(textBuilder =>
            {
                // An empty string is shown when no localized text exists for the display name.
                textBuilder.AddContent(9, LocalizationService.GetStringOrDefault(Target.TargetDisplayName, ""));
            }));
            bodyBuilder.CloseComponent();
        }));
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(childBuilder =>
        {
            if (conditions.Count > 0)
            {
                childBuilder.OpenComponent<MudTreeView<QueryFilterDto>>(11);
                childBuilder.AddAttribute(12, "ChildContent", (RenderFragment)(treeBuilder =>
                {
                    // A condition of any other type falls through every branch and renders no
                    // editor under the tree view.
                    if (Target.Condition is NoFilterDto)
                    {
                        treeBuilder.OpenComponent<NoFilterComponent>(13);
                        treeBuilder.AddAttribute(14, "QueryFilterChanged", EventCallback.Factory.Create<QueryFilterDto>(this, OnQueryFilterChanged));
                        treeBuilder.AddAttribute(15, "QueryConditions", conditions);
                        treeBuilder.AddAttribute(16, "QueryFilter", Target.Condition);
                        treeBuilder.CloseComponent();
                    }
                    else if (Target.Condition is SavedConditionDto)
                    {
                        treeBuilder.OpenComponent<QueryConditionComponent>(17);
                        treeBuilder.AddAttribute(18, "RemoveClick", EventCallback.Factory.Create(this, OnQueryFilterRemoved));
                        treeBuilder.AddAttribute(19, "FilterUpdated", EventCallback.Factory.Create(this, OnFilterUpdated));
                        treeBuilder.AddAttribute(20, "QueryConditions", conditions);
                        treeBuilder.AddAttribute(21, "QueryFilter", Target.Condition);
                        treeBuilder.CloseComponent();
                    }
                    else if (Target.Condition is OperationDto)
                    {
                        treeBuilder.OpenComponent<QueryOperationComponent>(22);
                        treeBuilder.AddAttribute(23, "RemoveClick", EventCallback.Factory.Create(this, OnQueryFilterRemoved));
                        treeBuilder.AddAttribute(24, "FilterUpdated", EventCallback.Factory.Create(this, OnFilterUpdated));
                        treeBuilder.AddAttribute(25, "QueryConditions", conditions);
                        treeBuilder.AddAttribute(26, "QueryFilter", Target.Condition);
                        treeBuilder.CloseComponent();
                    }
                }));
                childBuilder.CloseComponent();
            }
            else
            {
                childBuilder.OpenComponent<MudStack>(27);
                childBuilder.AddAttribute(28, "Row", true);
                childBuilder.AddAttribute(29, "Spacing", 1);
                childBuilder.AddAttribute(30, "ChildContent", (RenderFragment)(stackBuilder =>
                {
                    stackBuilder.OpenComponent<MudIcon>(31);
                    // The icon is given as inline SVG path markup rather than a named icon
                    // constant.
                    stackBuilder.AddAttribute(32, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19.35 10.04C18.67 6.59 15.64 4 12 4c-1.48 0-2.85.43-4.01 1.17l1.46 1.46C10.21 6.23 11.08 6 12 6c3.04 0 5.5 2.46 5.5 5.5v.5H19c1.66 0 3 1.34 3 3 0 1.13-.64 2.11-1.56 2.62l1.45 1.45C23.16 18.16 24 16.68 24 15c0-2.64-2.05-4.78-4.65-4.96zM3 5.27l2.75 2.74C2.56 8.15 0 10.77 0 14c0 3.31 2.69 6 6 6h11.73l2 2L21 20.73 4.27 4 3 5.27zM7.73 10l8 8H6c-2.21 0-4-1.79-4-4s1.79-4 4-4h1.73z\"/>");
                    stackBuilder.AddAttribute(33, "Color", Color.Warning);
                    stackBuilder.AddAttribute(34, "Size", Size.Small);
                    stackBuilder.CloseComponent();
                    stackBuilder.OpenComponent<MudText>(36);
                    stackBuilder.AddAttribute(37, "Typo", Typo.body1);
                    stackBuilder.AddAttribute(38, "ChildContent", (RenderFragment)(textBuilder =>
                    {
                        textBuilder.AddContent(39, LocalizationService.GetString<ReportingLanguageModel>(x => x.QueryEditor.NoConditionForDataSet));
                    }));
                    stackBuilder.CloseComponent();
                }));
                childBuilder.CloseComponent();
            }

            foreach (Target child in Target.Children)
            {
                childBuilder.OpenComponent<QueryFilterSelector>(40);
                // Each child's callback wraps this component's QueryFilterChanged, so a change at
                // any depth reaches the same outer handler, carrying the child's Target rather
                // than this one.
                childBuilder.AddAttribute(41, "QueryFilterChanged", EventCallback.Factory.Create<Target>(this, QueryFilterChanged));
                childBuilder.AddAttribute(42, "Target", child);
                childBuilder.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }
}
