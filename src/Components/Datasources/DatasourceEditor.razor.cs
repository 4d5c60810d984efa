/*
 * Shows a collapsible panel, titled with an optional Header, that holds a tree view with a
 * Datasource component for RootTarget. The editor cascades itself as a fixed value, so nested
 * components under the tree can reach this instance. Changes from the Datasource come in through
 * OnTargetChanged, which keeps RootTarget current when a MultiTarget is reported and then passes
 * the target on to the parent through TargetChanged. TargetConnections is passed straight down and
 * is not read here.
 */
using Velranex.Core.Views.Components.Base;
using Velranex.Reporting.Models.Common;
using Velranex.Reporting.Models.Query.QueryTargetConnection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace Velranex.Reporting.Views.Components.Datasources;

/// <summary>
/// Render Datasource editors for each MultiTarget item in TargetTree
/// </summary>
public class DatasourceEditor : FendaRaComponentBase {
    /// <summary>
    /// RootTarget
    /// </summary>
    [Parameter, EditorRequired]
    public MultiTarget RootTarget { get; set; } = new();

    /// <summary>
    /// Header
    /// </summary>
    [Parameter]
    public string? Header { get; set; }

    /// <summary>
    /// TargetChanged
    /// </summary>
    [Parameter]
    public EventCallback<Target> TargetChanged { get; set; }

    // found QueryConnectionIDs list
    [Parameter, EditorRequired]
    public IReadOnlyList<QueryTargetConnection>? TargetConnections { get; set; }

    /// <summary>
    /// Only a MultiTarget replaces RootTarget; any other Target is still forwarded to the parent,
    /// but RootTarget stays as it was.
    /// </summary>
    private async Task OnTargetChanged(Target target) {
        if (target is MultiTarget multiTarget) {
            RootTarget = multiTarget;
        }

        await TargetChanged.InvokeAsync(target);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.OpenElement(0, "div");
        builder.OpenComponent<MudExpansionPanels>(1);
        builder.AddAttribute(2, "Class", "my-2");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(panelsBuilder => {
            panelsBuilder.OpenComponent<MudExpansionPanel>(4);
            panelsBuilder.AddAttribute(5, "TitleContent", (RenderFragment)(titleBuilder => {
                // With a null or empty Header the panel title stays blank.
                if (!string.IsNullOrEmpty(Header)) {
                    titleBuilder.OpenElement(6, "div");
                    titleBuilder.AddAttribute(7, "class", "d-flex");
                    titleBuilder.OpenComponent<MudText>(8);
                    titleBuilder.AddAttribute(9, "Typo", Typo.h6);
                    titleBuilder.AddAttribute(10, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(11, Header)));
                    titleBuilder.CloseComponent();
                    titleBuilder.CloseElement();
                }
            }));
            panelsBuilder.AddAttribute(12, "ChildContent", (RenderFragment)(contentBuilder => {
                contentBuilder.OpenComponent<MudTreeView<string>>(13);
                contentBuilder.AddAttribute(14, "Class", "mt-2");
                // Hides both scrollbars of the tree view, so any content that overflows is
                // clipped.
                contentBuilder.AddAttribute(15, "Style", "overflow-y: hidden; overflow-x: hidden");
                contentBuilder.AddAttribute(16, "ChildContent", (RenderFragment)(treeBuilder => {
                    treeBuilder.OpenComponent<CascadingValue<DatasourceEditor>>(17);
                    // IsFixed means the cascaded instance is never re-checked for changes, which
                    // works because the value is always this same editor.
                    treeBuilder.AddAttribute(18, "IsFixed", true);
                    treeBuilder.AddAttribute(19, "Value", this);
                    treeBuilder.AddAttribute(20, "ChildContent", (RenderFragment)(cascadeBuilder => {
                        cascadeBuilder.OpenComponent<Datasource>(21);
                        cascadeBuilder.AddAttribute(22, "TargetConnections", TargetConnections);
                        // RootTarget is passed as its base Target type; a replacement arrives back
                        // through OnTargetChanged.
                        cascadeBuilder.AddAttribute(23, "Target", (Target)RootTarget);
                        // Routes every change reported by the Datasource through OnTargetChanged,
                        // which updates RootTarget before the parent is told.
                        cascadeBuilder.AddAttribute(24, "TargetChanged", EventCallback.Factory.Create<Target>(this, OnTargetChanged));
                        cascadeBuilder.CloseComponent();
                    }));
                    treeBuilder.CloseComponent();
                }));
                contentBuilder.CloseComponent();
            }));
            panelsBuilder.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }
}
