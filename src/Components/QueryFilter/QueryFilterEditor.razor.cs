/*
 * Shows a filter panel whose tree holds one QueryFilterSelector for the root target, and passes
 * this editor down as a fixed cascading value. Selectors use it to register under their target, to
 * be refreshed by target and to be told when languages change. Each selector is stored under its
 * target. When the RootTarget parameter changes, the root entry is moved to the new target. Query
 * conditions fetched per pair of query type name and template id are kept for the component's
 * lifetime, so repeat requests don't call the service again.
 */
using AutoMapper;
using Velranex.Core.Models.Language;
using Velranex.Core.Interfaces.Services;
using Velranex.Core.Models.Technical.Query;
using Velranex.Core.Shared.General;
using Velranex.Core.Views.Components.EventManager;
using Velranex.Core.Views.Components.Base;
using Velranex.Reporting.Interfaces;
using Velranex.Reporting.Models.Common;
using Velranex.Reporting.Models.Query.QueryCondition;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using System.Linq.Expressions;


namespace Velranex.Reporting.Views.Components.QueryFilter;

/// <summary>
/// A Blazor component for editing query filters.
/// </summary>
public class QueryFilterEditor : ClinSysComponentBase
{
    #region Fields

    /// <summary>
    ///     Dictionary of registered query filter selectors.
    /// </summary>
    private readonly Dictionary<Target, QueryFilterSelector> registeredQueryFilterSelectors = new();

    /// <summary>
    ///     Stores the previous root target
    /// </summary>
    private Target previousRootTarget;

    /// <summary>
    ///     list of query conditions for different query types.
    /// </summary>
    private readonly List<(string queryTypeName, int? templateId, List<QueryCondition> queryConditions)> queryConditions = [];

    #endregion

    #region Injectable Properties

    /// <summary>
    /// Service for getting localized strings.
    /// </summary>
    [Inject]
    private ILocalizationService LocalizationService { get; set; }

    /// <summary>
    /// Called only on a cache miss in UpdateConditionsForTargetQueryType.
    /// </summary>
    [Inject]
    private IQueryConditionService QueryConditionService { get; set; } 
    #endregion

    #region Parameters

    /// <summary>
    ///     The root target for the query filter.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public Target RootTarget { get; set; }

    /// <summary>
    ///     The event manager for managing component events.
    /// </summary>
    [CascadingParameter]
    private EventManager EventManager { get; set; }

    /// <summary>
    /// Handed to the root selector, which raises it with the changed target.
    /// </summary>
    [Parameter]
    public EventCallback<Target> QueryFilterChanged { get; set; }
    #endregion

    /// <summary>
    ///     Disposes resources used by the component.
    /// </summary>
    public override void Dispose()
    {
        // Undoes the registration made in OnInitialized, so the event manager stops calling
        // OnLanguagesChanged on this instance.
        EventManager.UnregisterEventCallback(this, EventType.LanguagesChanged);
        registeredQueryFilterSelectors.Clear();
    }

    /// <summary>
    /// Runs after OnInitialized on first render, when previousRootTarget equals RootTarget and
    /// nothing happens. It acts only when a later render supplies a different root.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (previousRootTarget != null && previousRootTarget != RootTarget)
        {
            // Requires a selector registered under the old root, or the indexer throws
            // KeyNotFoundException.
            var selector = registeredQueryFilterSelectors[previousRootTarget];
            // Clearing also drops selectors of nested targets, so only the moved root entry stays
            // registered.
            registeredQueryFilterSelectors.Clear();
            registeredQueryFilterSelectors.Add(RootTarget, selector);
            // Storing the new root means the next render with the same root does nothing.
            previousRootTarget = RootTarget;
        }
    }
    #region Component Lifecycle

    /// <summary>
    ///     Initializes the component and registers event callbacks.
    /// </summary>
    protected override void OnInitialized()
    {
        // Sets the baseline that OnParametersSet compares against.
        previousRootTarget = RootTarget;
        EventManager.RegisterEventCallback(this, EventType.LanguagesChanged, OnLanguagesChanged);
    }
    #endregion

    /// <summary>
    /// Does nothing for a target with no registered selector.
    /// </summary>
    internal async Task RefreshQueryFilterSelector(Target target)
    {
        if (this.registeredQueryFilterSelectors.ContainsKey(target))
        {
            await this.registeredQueryFilterSelectors[target].Refresh();
        }
    }


    #region Method's

    /// <summary>
    ///     Handles the event when the languages are changed.
    /// </summary>
    private void OnLanguagesChanged()
    {
        foreach (var queryselector in registeredQueryFilterSelectors)
        {
            queryselector.Value.LanguagesChanged();
        }
    }

    /// <summary>
    /// A second registration for the same target is ignored, so the first selector stays in place.
    /// </summary>
    internal void RegisterQueryFilterSelector(Target target, QueryFilterSelector queryFilterSelector)
    {
        if (!registeredQueryFilterSelectors.ContainsKey(target))
        {
            registeredQueryFilterSelectors.Add(target, queryFilterSelector);
        }
    }

    /// <summary>
    /// Removing an unknown target does nothing.
    /// </summary>
    internal void UnRegisterQueryFilterSelector(Target target)
    {
        if (registeredQueryFilterSelectors.ContainsKey(target))
        {
            registeredQueryFilterSelectors.Remove(target);
        }
    }

    /// <summary>
    /// Returns cached conditions for the pair (name, templateId) or fetches and caches them. A null
    /// templateId matches only entries that also have a null templateId. For example, ("Order", 5)
    /// and ("Order", null) are cached separately.
    /// </summary>
    internal async Task<List<QueryCondition>> UpdateConditionsForTargetQueryType(string queryTypeName, int? templateId)
    {
        // With no match, FirstOrDefault returns the default tuple, whose three members are all
        // null. The name comparison is case-sensitive and ordinal.
        var queryConditionsForTargetQueryType = queryConditions.FirstOrDefault(c => c.queryTypeName.Equals(queryTypeName) && c.templateId == templateId);
        if (queryConditionsForTargetQueryType is (null, null, null))
        {
            QueryObject queryObject = new QueryObject();
            // Always filters by type name. The template filter is added only when an id is given.
            queryObject.AddFilter("TargetTypeName", queryTypeName);
            if (templateId.HasValue)
            {
                queryObject.AddFilter("TemplateId", templateId);
            }
            // If this call throws, nothing is cached, so the next request tries again.
            List<QueryCondition> newQueryConditions = await QueryConditionService.Get(filter: queryObject);
            // Each new pair is added here and never removed.
            queryConditions.Add((queryTypeName, templateId, newQueryConditions));
            return newQueryConditions;
        }
        return queryConditionsForTargetQueryType.queryConditions;
    }
    #endregion

    #region Rendering

    /// <summary>
    ///     Renders the filter panel with the selector for the root target.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are constants, so Blazor's diff can match each frame across renders.
        builder.OpenElement(0, "div");
        builder.OpenComponent<MudExpansionPanels>(1);
        builder.AddAttribute(2, "Class", "my-2");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(panelsBuilder =>
        {
            panelsBuilder.OpenComponent<MudExpansionPanel>(4);
            panelsBuilder.AddAttribute(5, "TitleContent", (RenderFragment)(titleBuilder =>
            {
                titleBuilder.OpenElement(6, "div");
                titleBuilder.AddAttribute(7, "class", "d-flex");
                titleBuilder.OpenComponent<MudText>(8);
                titleBuilder.AddAttribute(9, "Typo", Typo.h6);
                titleBuilder.AddAttribute(10, "ChildContent", (RenderFragment)(textBuilder =>
                {
                    // Read on every render, so a rerender after a language change shows the new
                    // text.
                    textBuilder.AddContent(11, LocalizationService.GetString<CoreLanguageModel>(m => m.Filtering.Filter));
                }));
                titleBuilder.CloseComponent();
                titleBuilder.CloseElement();
            }));
            panelsBuilder.AddAttribute(12, "ChildContent", (RenderFragment)(contentBuilder =>
            {
                contentBuilder.OpenComponent<MudPaper>(13);
                contentBuilder.AddAttribute(14, "Elevation", 0);
                contentBuilder.AddAttribute(15, "Class", "pa-2");
                contentBuilder.AddAttribute(16, "ChildContent", (RenderFragment)(paperBuilder =>
                {
                    paperBuilder.OpenComponent<MudTreeView<string>>(17);
                    paperBuilder.AddAttribute(18, "Dense", true);
                    paperBuilder.AddAttribute(19, "Class", "mt-2");
                    paperBuilder.AddAttribute(20, "ChildContent", (RenderFragment)(treeBuilder =>
                    {
                        // IsFixed tells Blazor not to track changes to the value, because it is
                        // always this editor.
                        treeBuilder.OpenComponent<CascadingValue<QueryFilterEditor>>(21);
                        treeBuilder.AddAttribute(22, "Value", this);
                        treeBuilder.AddAttribute(23, "IsFixed", true);
                        treeBuilder.AddAttribute(24, "ChildContent", (RenderFragment)(cascadeBuilder =>
                        {
                            cascadeBuilder.OpenComponent<QueryFilterSelector>(25);
                            // Wraps the parent's callback with this component as receiver before
                            // passing it to the root selector.
                            cascadeBuilder.AddAttribute(26, "QueryFilterChanged", EventCallback.Factory.Create<Target>(this, QueryFilterChanged));
                            // A new RootTarget reaches the selector here after OnParametersSet has
                            // moved its registry entry.
                            cascadeBuilder.AddAttribute(27, "Target", RootTarget);
                            cascadeBuilder.CloseComponent();
                        }));
                        treeBuilder.CloseComponent();
                    }));
                    paperBuilder.CloseComponent();
                }));
                contentBuilder.CloseComponent();
            }));
            panelsBuilder.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }
    #endregion
}
