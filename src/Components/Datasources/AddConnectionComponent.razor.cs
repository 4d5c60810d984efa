/*
 * Shows a drop-down of the given target connections next to a save button, and hands the chosen
 * connections to the parent through SelectConnections. The select holds two kinds of state: a
 * single current connection, which is always bound, and a set of chosen connections, which is only
 * bound in MultiSelection mode. OnInitialized must run first so the single selection starts on the
 * first list entry. Clicking the button calls OnSaveClicked, which sends the set in multi mode or
 * a one-item set holding the single selection otherwise.
 */
using Velranex.Core.Interfaces.Services;
using Velranex.Core.Models.Language;
using Velranex.Reporting.Interfaces;
using Velranex.Reporting.Models.Query.QueryTargetConnection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace Velranex.Reporting.Views.Components.Datasources;

/// <summary>
/// Component for add DatabaseConnection to Datasource
/// </summary>
public class AddConnectionComponent : ComponentBase {
    /// <summary>
    /// SVG path markup handed as-is to the button's Icon attribute.
    /// </summary>
    private const string AddIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>";

    // event selecting DatabaseConnection
    [Parameter]
    public EventCallback<HashSet<QueryTargetConnection>> SelectConnections { get; set; }

    // event cancel modal
    [Parameter]
    public EventCallback Canceled { get; set; }

    // found QueryConnectionIDs list
    [Parameter, EditorRequired]
    public IReadOnlyList<QueryTargetConnection>? TargetConnections { get; set; }

    /// <summary>
    /// Switches the select into multi mode and decides which selection state OnSaveClicked reports;
    /// it defaults to true.
    /// </summary>
    [Parameter]
    public bool MultiSelection { get; set; } = true;

    /// select DatabaseConnection variable
    private QueryTargetConnection selectedTargetConnection = default!;

    /// list store selected connections in MultiSelection mode
    private HashSet<QueryTargetConnection> selectedConnections = new();

    [Inject]
    private IQueryTargetConnectionService queryTargetConnectionService { get; set; } = null!;

    [Inject]
    private ILocalizationService localization { get; set; } = null!;

    /// <summary>
    /// first selecting the first connection
    /// </summary>
    protected override void OnInitialized() {
        // Reads Count directly, so TargetConnections must be set before initialization; an empty
        // list falls back to a new QueryTargetConnection so the select always has a bound value.
        selectedTargetConnection = TargetConnections.Count > 0 ? TargetConnections[0] : new QueryTargetConnection();
    }

    private async Task OnSaveClicked() {
        // In multi mode the current selectedConnections set is passed itself, not a copy; in
        // single mode, with connection A chosen, the parent gets the new set {A}.
        var connections = MultiSelection
            ? selectedConnections
            : new HashSet<QueryTargetConnection> { selectedTargetConnection };
        await SelectConnections.InvokeAsync(connections);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.OpenComponent<MudGrid>(0);
        builder.AddAttribute(1, "Class", "mt-1");
        builder.AddAttribute(2, "Style", "align-items: center");
        builder.AddAttribute(3, "Justify", Justify.FlexStart);
        // Two items of width 6 sit side by side from sm up and stack at full width (12) on xs
        // screens.
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(gridBuilder => {
            gridBuilder.OpenComponent<MudItem>(5);
            gridBuilder.AddAttribute(6, "xs", 12);
            gridBuilder.AddAttribute(7, "sm", 6);
            gridBuilder.AddAttribute(8, "md", 6);
            gridBuilder.AddAttribute(9, "ChildContent", (RenderFragment)RenderConnectionSelect);
            gridBuilder.CloseComponent();

            gridBuilder.OpenComponent<MudItem>(10);
            gridBuilder.AddAttribute(11, "xs", 12);
            gridBuilder.AddAttribute(12, "sm", 6);
            gridBuilder.AddAttribute(13, "md", 6);
            gridBuilder.AddAttribute(14, "ChildContent", (RenderFragment)(itemBuilder => {
                itemBuilder.OpenComponent<MudIconButton>(15);
                itemBuilder.AddAttribute(16, "Variant", Variant.Filled);
                itemBuilder.AddAttribute(17, "Icon", AddIcon);
                itemBuilder.AddAttribute(18, "Color", Color.Tertiary);
                itemBuilder.AddAttribute(19, "DropShadow", false);
                // Clicking the button fires OnSaveClicked, which notifies the parent through
                // SelectConnections.
                itemBuilder.AddAttribute(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSaveClicked));
                // The tooltip is the localized general Save text.
                itemBuilder.AddAttribute(21, "Title", localization.GetString<CoreLanguageModel>(x => x.General.Save));
                itemBuilder.CloseComponent();
            }));
            gridBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderConnectionSelect(RenderTreeBuilder builder) {
        builder.OpenComponent<MudSelect<QueryTargetConnection>>(0);
        // Attributes 1 to 4 exist only in multi mode; their sequence numbers stay fixed either
        // way, so the render tree can diff the two shapes.
        if (MultiSelection) {
            builder.AddAttribute(1, "Class", "my-2");
            builder.AddAttribute(2, "MultiSelection", true);
            builder.AddAttribute(3, "SelectedValues", (IEnumerable<QueryTargetConnection>)selectedConnections);
            builder.AddAttribute(4, "SelectedValuesChanged", EventCallback.Factory.Create<IEnumerable<QueryTargetConnection>>(this, values => {
                // Replaces the set with a fresh one rather than changing it, and treats a null
                // value list as empty.
                selectedConnections = new HashSet<QueryTargetConnection>(values ?? Array.Empty<QueryTargetConnection>());
            }));
        }
        // The same localized LeftSideDisplayName is used for the closed select text and for each
        // item, so both always match.
        builder.AddAttribute(5, "ToStringFunc", new Func<QueryTargetConnection, string>(c => localization.GetString(c.LeftSideDisplayName)));
        builder.AddAttribute(6, "Margin", Margin.Dense);
        builder.AddAttribute(7, "Variant", Variant.Outlined);
        // Value is bound in both modes, so the single selection keeps tracking the select even
        // when multi mode is on.
        builder.AddAttribute(8, "Value", selectedTargetConnection);
        builder.AddAttribute(9, "ValueChanged", EventCallback.Factory.Create<QueryTargetConnection>(this, value => {
            selectedTargetConnection = value;
        }));
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(selectBuilder => {
            // Reusing sequence numbers 11 to 18 in each loop pass is the normal render tree
            // pattern; every connection in the list becomes one item.
            foreach (var connection in TargetConnections) {
                selectBuilder.OpenComponent<MudSelectItem<QueryTargetConnection>>(11);
                selectBuilder.AddAttribute(12, "Value", connection);
                selectBuilder.AddAttribute(13, "ChildContent", (RenderFragment)(itemBuilder => {
                    itemBuilder.OpenComponent<MudText>(14);
                    itemBuilder.AddAttribute(15, "GutterBottom", true);
                    itemBuilder.AddAttribute(16, "Typo", Typo.body2);
                    itemBuilder.AddAttribute(17, "ChildContent", (RenderFragment)(textBuilder =>
                        textBuilder.AddContent(18, localization.GetString(connection.LeftSideDisplayName))));
                    itemBuilder.CloseComponent();
                }));
                selectBuilder.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }
}
