/*
 * Edits one node of a datasource target tree in a Blazor component. The node is either the root
 * `MultiTarget` or a child `TargetConnection`. Whenever the parameters bring a new target, type or
 * template, the component rebuilds the connections it offers, resolves the selected one, narrows
 * the connections children may use, and loads templates for dynamic types. User actions change
 * `Target` in place and then raise `TargetChanged`. Child candidates come from the cascading
 * `ParentEditor`'s full connection list.
 */
using AutoMapper;
using Velranex.Reporting.Interfaces;
using Velranex.Reporting.Models.Common;
using Velranex.Reporting.Models.Query.QueryTargetConnection;
using Velranex.Reporting.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Velranex.Core.Interfaces.Services;
using Velranex.Core.Models.General.BaseClasses;
using Velranex.Core.Shared.General;
using Velranex.Core.Views.Components.Base;
using Velranex.Reporting.Models.Language;
using MudBlazor;
using Newtonsoft.Json;
using static Velranex.Reporting.Views.Components.Datasources.DatasourceEditor;

namespace Velranex.Reporting.Views.Components.Datasources;

public partial class Datasource : ClinSysComponentBase
{
    /// <summary>
    /// Connections whose left side matches this node's type, which makes them the candidates for
    /// new children; only `FilterSubTargetConnections` rebuilds this list.
    /// </summary>
    private List<QueryTargetConnection> SubTargetConnections { get; set; } = new();
    /// <summary>
    /// Together with `previousTargetTemplateId` and `previousTarget`, this snapshot lets
    /// `OnParametersSetAsync` skip re-initialising when nothing relevant changed.
    /// </summary>
    private string previousTargetQueryTypeName = string.Empty;
    private bool isLoading;

    /// <summary>
    /// Connection choices for this node, minus those already used by sibling children.
    /// </summary>
    private List<QueryTargetConnection> filteredTargetConnections = new();
    private QueryTargetConnection? SelectedQueryTargetConnection { get; set; }

    private DescribedEntity? selectedTemplate;
    private int? previousTargetTemplateId;
    private Target previousTarget;
    private List<DescribedEntity>? templateList;

    [CascadingParameter]
    protected DatasourceEditor? ParentEditor { get; set; }
    
    [Parameter]
    public EventCallback<Target?> DeleteTarget { get; set; }
    
    /// <summary>
    /// Root nodes read the left side of a connection and children read the right side, which is why
    /// the members below branch on this.
    /// </summary>
    private bool IsRootTarget => Target is MultiTarget;

    [Parameter]
    public bool ShowColumnEditor { get; set; }

    [Parameter, EditorRequired]
    public Target Target { get; set; } = null!;
    
    [Parameter]
    public Target ParentTarget { get; set; } = null!;
    
    [Parameter]
    public EventCallback<Target> TargetChanged { get; set; }

    [Parameter]
    public bool IsLastChild { get; set; } = false;
    
    [Parameter, EditorRequired]
    public IReadOnlyList<QueryTargetConnection> TargetConnections { get; set; } = null!;

    [Inject]
    private ILocalizationService LocalizationService { get; set; } = null!;
    
    [Inject]
    private IReportService ReportService { get; set; } = null!;

    /// <summary>
    /// A root matches children on its own left type, while a child matches on its right type, so
    /// nodes chain; for example, a child on connection A→B offers connections whose left side is B.
    /// With no `ParentEditor`, the list keeps its old value.
    /// </summary>
    private void FilterSubTargetConnections()
    {
        if (ParentEditor != null)
        {
            if (IsRootTarget)
            {
                SubTargetConnections = ParentEditor.TargetConnections.Where(
                    c => c.LeftSideTypeName == SelectedQueryTargetConnection!.LeftSideTypeName).ToList();
            }
            else
                SubTargetConnections = ParentEditor.TargetConnections.Where(c 
                    => c.LeftSideTypeName == SelectedQueryTargetConnection!.RightSideTypeName).ToList();
        }
    }

    /// <summary>
    /// This reads `SelectedQueryTargetConnection` without a check, so callers must set it first.
    /// </summary>
    private bool IsDynamicType => IsRootTarget ? 
        SelectedQueryTargetConnection!.LeftSideDynamic : 
        SelectedQueryTargetConnection!.RightSideDynamic;

    private async Task OnChildDatasourceAdded(MouseEventArgs c)
    {
        // If the children use connections 3 and 5 and the sub-connections are 3, 5 and 7, the new
        // child gets 7. Only the first unused connection is added, and when none remain
        // `TargetChanged` is still raised.
        var childconnectionIds = Target.Children.Select(o => o.ConnectionId).ToArray();
        var newSubTargetConnections = SubTargetConnections.Where(q => !childconnectionIds.Contains(q.EntryId)).ToList();

        if (newSubTargetConnections.Count > 0)
        {
            TargetConnection newTargetConnection = new TargetConnection()
            {
                ConnectionId = newSubTargetConnections[0].EntryId,
                QueryTypeName = newSubTargetConnections[0].RightSideTypeName,
                TargetDisplayName = newSubTargetConnections[0].RightSideDisplayName
            };

            // A dynamic right side starts with the first template's id, or null when the list is
            // null or empty.
            if (newSubTargetConnections[0].RightSideDynamic)
                newTargetConnection.TemplateId = (await ReportService.GetTemplateList(newSubTargetConnections[0].RightSideTypeName))?.Select(x => x.EntryId).FirstOrDefault();
            
            Target.Children.Add(newTargetConnection);
        }
        
        await TargetChanged.InvokeAsync(Target);
    }

    protected override async Task OnParametersSetAsync()
    {
        // The reference check alone is not enough, because edits made in place keep the same
        // `Target` while changing `QueryTypeName` or `TemplateId`.
        if (Target != previousTarget || previousTargetQueryTypeName != Target.QueryTypeName || previousTargetTemplateId != Target.TemplateId)
        {
            previousTarget = Target;
            previousTargetQueryTypeName = Target.QueryTypeName;
            previousTargetTemplateId = Target.TemplateId;

            if (ParentTarget != null)
            {
                // Siblings' connections are excluded, but this node's own connection stays
                // selectable; the cast requires a target with a parent to be a `TargetConnection`.
                var parentsChildconnectionIds = ParentTarget.Children.Select(c => c.ConnectionId).ToArray();
                filteredTargetConnections = TargetConnections.Where(c => !parentsChildconnectionIds.Contains(c.EntryId) || ((TargetConnection)Target).ConnectionId == c.EntryId).ToList();
            }
            else
            {
                filteredTargetConnections = TargetConnections.ToList();
            }

            // The order is required, since both the sub-connection filter and `IsDynamicType` in
            // `InitTemplateList` read the selection set here.
            InitSelectedTargetConnection();
            FilterSubTargetConnections();
            await InitTemplateList();
        }
    }

    private async Task InitTemplateList()
    {
        // For non-dynamic types, `templateList` and `selectedTemplate` keep their earlier values.
        if (IsDynamicType)
        {
            var data = await ReportService.GetTemplateList(Target.QueryTypeName);
            templateList = data ?? new List<DescribedEntity>();
            if (templateList.Count > 0)
            {
                // A missing TemplateId, or one that is no longer in the list, falls back to the
                // first template, and the target takes that template's id.
                selectedTemplate = templateList.FirstOrDefault(t => t.EntryId == Target.TemplateId) ?? templateList[0];
                // The corrected id is written to `Target` without raising `TargetChanged`.
                if (Target.TemplateId != selectedTemplate.EntryId)
                {
                    Target.TemplateId = selectedTemplate.EntryId;
                }
            }
        }
    }

    private void InitSelectedTargetConnection()
    {
        // `First` throws when no filtered connection matches, and the last branch throws on an
        // empty list.
        if (Target is MultiTarget multiTarget && IsRootTarget)
        {
            SelectedQueryTargetConnection = filteredTargetConnections
                .First(c => c.LeftSideTypeName == multiTarget.TypeName);
        }
        else if (Target is TargetConnection targetConnection)
        {
            SelectedQueryTargetConnection = filteredTargetConnections
                .First(c => c.EntryId == targetConnection.ConnectionId);
        }
        else
        {
            SelectedQueryTargetConnection = filteredTargetConnections[0];
        }
    }

    private async Task TemplateChanged(DescribedEntity template)
    {
        selectedTemplate = template;
        Target.TemplateId = template.EntryId;
        await TargetChanged.InvokeAsync(Target);
    }

    private async Task RemoveChildTarget(Target? target)
    {
        // The cast requires children to be `TargetConnection` instances.
        Target.Children.Remove((TargetConnection)target!);
        FilterSubTargetConnections();
        await TargetChanged.InvokeAsync(Target);
    }

    private async Task SelectedTargetConnectionChanged(QueryTargetConnection connection)
    {
        SelectedQueryTargetConnection = connection;

        Target.QueryTypeName = IsRootTarget ? connection.LeftSideTypeName : connection.RightSideTypeName;

        Target.TargetDisplayName = IsRootTarget ? connection.LeftSideDisplayName : connection.RightSideDisplayName;

        if (IsRootTarget)
        {
            if (Target is MultiTarget multiTarget)
                multiTarget.TypeName = connection.LeftSideTypeName;
        }
        else
        {
            if (Target is TargetConnection targetConnection)
                targetConnection.ConnectionId = connection.EntryId;
        }

        // Columns and condition are reset so that nothing from the previous type carries over.
        Target.ColumnNames = new Dictionary<string, LocalizedString>();
        Target.Condition = new NoFilterDto();
        FilterSubTargetConnections();

        // Templates load before notifying, so `TemplateId` already points to a template of the new
        // type.
        await InitTemplateList();
        await TargetChanged.InvokeAsync(Target);
    }
}
