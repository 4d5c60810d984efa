/*
 * Provides a Blazor query-editor component base that keeps one ReportTemplate in memory, lets the
 * user build, run, load, save, update and delete it through a MudBlazor toolbar, and exposes the
 * resulting dataset to other code. Initialization loads target connections and seeds the
 * template's root target from the first connection. Later resets (New, Delete) repeat that seeding
 * and then call OnTargetChanged, so the template's column list is rebuilt from the target tree.
 * Templates returned by the load dialog or by Create go the other way: their stored column list is
 * copied into the target tree, and query type and display names are re-derived from
 * TargetConnections. QueryExecuted is cleared after these changes and is set only by a successful
 * count in RunQuery, and the same required-type check guards both RunQuery and ValidateQuery.
 */
#region using directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Velranex.Core.Interfaces.Services;
using Velranex.Core.Models.General;
using Velranex.Core.Models.General.BaseClasses;
using Velranex.Core.Models.General.Popup;
using Velranex.Core.Models.Technical.Query;
using Velranex.Core.Models.UI;
using Velranex.Core.Shared.General;
using Velranex.Core.Shared.UI;
using Velranex.Core.Views.Components.Base;
using Velranex.Core.Views.ViewLogic;
using Velranex.Reporting.Interfaces;
using Velranex.Reporting.Models.Common;
using Velranex.Reporting.Models.Language;
using Velranex.Reporting.Models.Query;
using Velranex.Reporting.Models.Query.QueryTargetConnection;
using Velranex.Reporting.Models.ReportTemplate;
using Velranex.Reporting.Models.Ui;
using Velranex.Reporting.Views.Helpers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

#endregion

namespace Velranex.Reporting.Views.Components.Editors
{
    /// <summary>
    /// Holds the editor's state in ReportTemplate, which every toolbar action reads or replaces,
    /// and exposes rendering pieces (Toolbar, HeaderFragment, DatasetHeaderFragment, the warning
    /// body) as protected RenderFragments.
    /// </summary>
    public class QueryEditorBase : UiElement
    {
        public override Func<IReadOnlyDictionary<string, UiSettingsModel>, object> UiSettingsSelector
        {
            get
            {
                // Picks the QueryEditor section of the reporting UI settings; the null-conditional
                // yields null when the reporting settings model is absent. The
                // IsOperationAvailable calls in ToolbarButtons read Operations from that same
                // section.
                return CreateUiSettingsSelector<ReportingUiSettingsModel>(x => x?.QueryEditor);
            }
        }

        #region Properties  

        [Parameter]
        public string Header { get; set; }

        /// <summary>
        /// When null, every query passes validation. Otherwise each entry names a type that must
        /// appear somewhere in the target tree together with at least one of its listed columns.
        /// </summary>
        [Parameter]
        public List<RequiredOutputTypeAndColumns> RequiredOutputTypeAndColumns { get; set; }

        #endregion Properties

        #region Services

        [Inject]
        protected IReportTemplateService ReportTemplateService { get; set; }

        [Inject]
        private IReportService ReportService { get; set; }

        [Inject]
        protected ILocalizationService LocalizationService { get; set; }

        [Inject]
        protected IDialogService DialogService { get; set; }

        [Inject]
        protected IAdvancedQueryService AdvancedQueryService { get; set; }

        [Inject]
        private IQueryTargetConnectionService QueryTargetConnectionService { get; set; }

        [Inject]
        protected PopupService PopupService { get; set; }

        #endregion Services

        #region PartialContent  

        /// <summary>
        /// Fetches rows for the current root target, optionally paged. Offset and limit are added
        /// to one QueryObject only when given. GetDataset(20, 10) sends offset 20 plus limit 10,
        /// GetDataset(limit: 10) sends just the limit, and GetDataset() passes a null query object.
        /// </summary>
        public async Task<ComplexQuery> GetDataset(int? offset = null, int? limit = null)
        {
            QueryObject queryObject = null;
            if (offset.HasValue)
            {
                queryObject = new QueryObject().AddOffset(offset.Value);
            }
            if (limit.HasValue)
            {
                // Reuses the object created for the offset, or creates one when only a limit was
                // given.
                queryObject ??= new QueryObject();
                queryObject.AddLimit(limit.Value);
            }
            return await AdvancedQueryService.QueryComplex(ReportTemplate.Target, queryObject);
        }

        /// <summary>
        /// Counts on the current target without a callback, so unlike RunQuery it leaves
        /// DatasetCount and QueryExecuted untouched.
        /// </summary>
        public async Task<int> GetDatasetCount()
        {
            return await AdvancedQueryService.QueryCount(ReportTemplate.Target);
        }

        /// <summary>
        /// Runs the same required-type check that RunQuery uses, but without showing the warning
        /// dialog.
        /// </summary>
        public bool ValidateQuery()
        {
            return TargetContainsRequiredTypesAndColumns();
        }

        #endregion PartialContent

        #region Properties

        /// <summary>
        /// Icon markup strings handed to the Icon attribute of the toolbar buttons below.
        /// </summary>
        private const string RunQueryIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M10 8.64L15.27 12 10 15.36V8.64M8 5v14l11-7L8 5z\"/>";
        private const string LoadQueryIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 9h-4V3H9v6H5l7 7 7-7zm-8 2V5h2v6h1.17L12 13.17 9.83 11H11zm-6 7h14v2H5z\"/>";
        private const string SaveQueryIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M17 3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V7l-4-4zm2 16H5V5h11.17L19 7.83V19zm-7-7c-1.66 0-3 1.34-3 3s1.34 3 3 3 3-1.34 3-3-1.34-3-3-3zM6 6h9v4H6z\"/>";
        private const string SaveAsQueryIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M21,12.4V7l-4-4H5C3.89,3,3,3.9,3,5v14c0,1.1,0.89,2,2,2h7.4l2-2H5V5h11.17L19,7.83v6.57L21,12.4z M15,15 c0,1.66-1.34,3-3,3s-3-1.34-3-3s1.34-3,3-3S15,13.34,15,15z M6,6h9v4H6V6z M19.99,16.25l1.77,1.77L16.77,23H15v-1.77L19.99,16.25z M23.25,16.51l-0.85,0.85l-1.77-1.77l0.85-0.85c0.2-0.2,0.51-0.2,0.71,0l1.06,1.06C23.45,16,23.45,16.32,23.25,16.51z\"/></g>";
        private const string NewQueryIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 6h-8l-2-2H4c-1.11 0-1.99.89-1.99 2L2 18c0 1.11.89 2 2 2h16c1.11 0 2-.89 2-2V8c0-1.11-.89-2-2-2zm-1 8h-3v3h-2v-3h-3v-2h3V9h2v3h3v2z\"/>";
        private const string DeleteQueryIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M16 9v10H8V9h8m-1.5-6h-5l-1 1H5v2h14V4h-3.5l-1-1zM18 7H6v12c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7z\"/>";

        /// <summary>
        /// Renders the toolbar row, then the template's localized name in bold and its description,
        /// each only when set. The integer arguments are Blazor render-tree sequence numbers. They
        /// must stay fixed per source position so diffing can match frames, which is why
        /// conditional blocks keep their own numbers.
        /// </summary>
        protected RenderFragment Toolbar => builder =>
        {
            builder.OpenComponent<MudToolBar>(0);
            builder.AddAttribute(1, "Gutters", false);
            builder.AddAttribute(2, "Dense", true);
            // Casting the method group to RenderFragment lets ToolbarButtons build the toolbar
            // content with the child builder.
            builder.AddAttribute(3, "ChildContent", (RenderFragment)ToolbarButtons);
            builder.CloseComponent();

            if (ReportTemplate.Name != null)
            {
                builder.OpenComponent<MudText>(4);
                builder.AddAttribute(5, "Typo", Typo.input);
                builder.AddAttribute(6, "ChildContent", (RenderFragment)(textBuilder =>
                {
                    textBuilder.OpenElement(7, "strong");
                    textBuilder.AddContent(8, LocalizationService.GetString(ReportTemplate.Name));
                    textBuilder.CloseElement();
                }));
                builder.CloseComponent();
            }
            if (ReportTemplate.Description != null)
            {
                builder.OpenComponent<MudText>(9);
                builder.AddAttribute(10, "Typo", Typo.body2);
                builder.AddAttribute(11, "ChildContent", (RenderFragment)(textBuilder =>
                {
                    textBuilder.AddContent(12, LocalizationService.GetString(ReportTemplate.Description));
                }));
                builder.CloseComponent();
            }
        };

        /// <summary>
        /// The Run and New buttons are always rendered. Load, Save/Save-as and Delete appear only
        /// when the matching UiOperation is listed in the QueryEditor settings. Save and Delete are
        /// disabled until the template has a positive EntryId, since both act on an existing stored
        /// entry.
        /// </summary>
        private void ToolbarButtons(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudIconButton>(0);
            builder.AddAttribute(1, "Icon", RunQueryIcon);
            builder.AddAttribute(2, "Variant", Variant.Filled);
            // Creating the callback with this as receiver makes Blazor re-render this component
            // after the handler's task completes.
            builder.AddAttribute(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RunQuery));
            builder.AddAttribute(4, "Color", Color.Success);
            builder.AddAttribute(5, "Title", LocalizationService.GetString<ReportingLanguageModel>(x => x.QueryEditor.RunQuery));
            builder.CloseComponent();

            if (IsOperationAvailable<ReportingUiSettingsModel>(x => x.QueryEditor?.Operations, UiOperation.Load))
            {
                builder.OpenComponent<MudIconButton>(6);
                builder.AddAttribute(7, "Icon", LoadQueryIcon);
                builder.AddAttribute(8, "Variant", Variant.Outlined);
                builder.AddAttribute(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Load()));
                builder.AddAttribute(10, "Class", "ml-1");
                builder.AddAttribute(11, "Color", Color.Info);
                builder.AddAttribute(12, "Title", LocalizationService.GetString<ReportingLanguageModel>(x => x.QueryEditor.LoadQuery));
                builder.CloseComponent();
            }
            // One setting controls two buttons: Update overwrites the current stored template, and
            // Save creates a new one.
            if (IsOperationAvailable<ReportingUiSettingsModel>(x => x.QueryEditor?.Operations, UiOperation.Save))
            {
                builder.OpenComponent<MudIconButton>(13);
                builder.AddAttribute(14, "Icon", SaveQueryIcon);
                builder.AddAttribute(15, "Variant", Variant.Outlined);
                builder.AddAttribute(16, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Update()));
                builder.AddAttribute(17, "Disabled", !ReportTemplateSaved);
                builder.AddAttribute(18, "Class", "ml-1");
                builder.AddAttribute(19, "Title", LocalizationService.GetString<ReportingLanguageModel>(x => x.QueryEditor.SaveQuery));
                builder.CloseComponent();

                builder.OpenComponent<MudIconButton>(20);
                builder.AddAttribute(21, "Icon", SaveAsQueryIcon);
                builder.AddAttribute(22, "Variant", Variant.Outlined);
                builder.AddAttribute(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Save()));
                builder.AddAttribute(24, "Class", "ml-1");
                builder.AddAttribute(25, "Title", LocalizationService.GetString<ReportingLanguageModel>(x => x.QueryEditor.SaveAsQuery));
                builder.CloseComponent();
            }

            // New is not gated by settings, so after confirming, a user can always discard the
            // current template.
            builder.OpenComponent<MudIconButton>(26);
            builder.AddAttribute(27, "Icon", NewQueryIcon);
            builder.AddAttribute(28, "Variant", Variant.Outlined);
            builder.AddAttribute(29, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => New()));
            builder.AddAttribute(30, "Class", "ml-1");
            builder.AddAttribute(31, "Color", Color.Tertiary);
            builder.AddAttribute(32, "Title", LocalizationService.GetString<ReportingLanguageModel>(x => x.QueryEditor.NewQuery));
            builder.CloseComponent();

            if (IsOperationAvailable<ReportingUiSettingsModel>(x => x.QueryEditor?.Operations, UiOperation.Delete))
            {
                builder.OpenComponent<MudIconButton>(33);
                builder.AddAttribute(34, "Icon", DeleteQueryIcon);
                builder.AddAttribute(35, "Variant", Variant.Outlined);
                builder.AddAttribute(36, "Color", Color.Error);
                builder.AddAttribute(37, "Disabled", !ReportTemplateSaved);
                builder.AddAttribute(38, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Delete()));
                builder.AddAttribute(39, "Class", "ml-1");
                builder.AddAttribute(40, "Title", LocalizationService.GetString<ReportingLanguageModel>(x => x.QueryEditor.DeleteQuery));
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// Renders nothing unless Header is non-empty. Otherwise it shows a primary-themed bar with
        /// the header, then the template name in parentheses when set, then a trailing asterisk
        /// while the template is unsaved.
        /// </summary>
        protected RenderFragment HeaderFragment => builder =>
        {
            if (!string.IsNullOrEmpty(Header))
            {
                builder.OpenComponent<MudPaper>(0);
                builder.AddAttribute(1, "Class", "mud-theme-primary py-2 px-5");
                builder.AddAttribute(2, "ChildContent", (RenderFragment)(paperBuilder =>
                {
                    paperBuilder.OpenComponent<MudText>(3);
                    paperBuilder.AddAttribute(4, "Typo", Typo.h5);
                    paperBuilder.AddAttribute(5, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(6, Header)));
                    paperBuilder.CloseComponent();
                    if (ReportTemplate.Name != null)
                    {
                        paperBuilder.OpenComponent<MudText>(7);
                        paperBuilder.AddAttribute(8, "Typo", Typo.h5);
                        paperBuilder.AddAttribute(9, "ChildContent", (RenderFragment)(textBuilder =>
                        {
                            textBuilder.AddContent(10, "(");
                            textBuilder.AddContent(11, LocalizationService.GetString(ReportTemplate.Name));
                            textBuilder.AddContent(12, ")");
                        }));
                        paperBuilder.CloseComponent();
                    }
                    // EntryId 0 marks a template that has not been stored yet; ReportTemplateSaved
                    // uses EntryId > 0 for the opposite case.
                    if (ReportTemplate.EntryId == 0)
                    {
                        paperBuilder.OpenComponent<MudText>(13);
                        paperBuilder.AddAttribute(14, "Typo", Typo.h5);
                        paperBuilder.AddAttribute(15, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(16, "*")));
                        paperBuilder.CloseComponent();
                    }
                }));
                builder.CloseComponent();
            }
        };

        /// <summary>
        /// Header for the result area. With a count of 42 it shows the localized count label, a
        /// colon and 42, with no space between them. DatasetCount holds whatever the last RunQuery
        /// stored, so it is 0 before the first run.
        /// </summary>
        protected RenderFragment DatasetHeaderFragment => builder =>
        {
            builder.OpenComponent<MudPaper>(0);
            builder.AddAttribute(1, "Class", "mud-theme-primary py-2 px-5");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(paperBuilder =>
            {
                paperBuilder.OpenComponent<MudText>(3);
                paperBuilder.AddAttribute(4, "Typo", Typo.h5);
                paperBuilder.AddAttribute(5, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(6, LocalizationService.GetString<ReportingLanguageModel>(x => x.QueryEditor.DatasetResult))));
                paperBuilder.CloseComponent();
                paperBuilder.OpenComponent<MudText>(7);
                paperBuilder.AddAttribute(8, "Typo", Typo.body2);
                paperBuilder.AddAttribute(9, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(10, LocalizationService.GetString<ReportingLanguageModel>(x => x.QueryEditor.DatasetRecordCount) + ":" + DatasetCount.ToString())));
                paperBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        };

        [Parameter]
        public bool ShowDataset { get; set; } = true;
        /// <summary>
        /// Starts as an empty template so rendering and OnInitializedAsync can dereference it
        /// before anything is loaded. New, Load, Save and Delete replace the whole instance rather
        /// than mutating it.
        /// </summary>
        protected ReportTemplate ReportTemplate { get; set; } = new ReportTemplate();
        protected bool ReportTemplateSaved => ReportTemplate.EntryId > 0;
        /// <summary>
        /// True only after a successful count from RunQuery. Target changes, loads, saves and
        /// updates set it back to false.
        /// </summary>
        protected bool QueryExecuted { get; set; }
        protected int DatasetCount { get; private set; }
        /// <summary>
        /// Filled in OnInitializedAsync; New, Delete and the query type name updates all look
        /// connections up here.
        /// </summary>
        protected List<QueryTargetConnection> TargetConnections { get; private set; }

        #endregion Properties

        #region LifecycleMethods    

        /// <summary>
        /// Loads at most 200 target connections and seeds the root target from the first one's left
        /// side. When that side is dynamic, the target also gets the id of the first template
        /// listed for its type, unless a TemplateId is already set. With no connections, the
        /// template keeps its default target.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            QueryObject queryObject = new QueryObject().AddLimit(200);
            TargetConnections = await QueryTargetConnectionService.Get(queryObject);
            if (TargetConnections.Any())
            {
                ReportTemplate.Target = new MultiTarget { TypeName = TargetConnections[0].LeftSideTypeName, QueryTypeName = TargetConnections[0].LeftSideTypeName, TargetDisplayName = TargetConnections[0].LeftSideDisplayName };

                if (TargetConnections[0].LeftSideDynamic)
                {
                    // A null list from the service is treated as empty.
                    List<DescribedEntity> list = await ReportService.GetTemplateList(ReportTemplate.Target.QueryTypeName) ?? [];
                    if (list.Any())
                    {
                        ReportTemplate.Target.TemplateId ??= list[0].EntryId;
                    }
                }
            }
        }

        #endregion LifecycleMethods

        #region Methods

        /// <summary>
        /// Only a MultiTarget replaces the root; other Target kinds leave the root as it is. Either
        /// way, the column list is rebuilt from the current root and the previous query result is
        /// marked stale.
        /// </summary>
        protected void OnTargetChanged(Target target)
        {
            if (target is MultiTarget multiTarget)
            {
                ReportTemplate.Target = multiTarget;
            }

            ReportTemplate.ColumnList = CreateColumnListFromTarget();

            QueryExecuted = false;
        }
        /// <summary>
        /// Shared by the load and save dialogs: Escape closes them, but a backdrop click does not.
        /// </summary>
        private readonly DialogOptions dialogOptions = new() { FullWidth = false, Position = DialogPosition.Center, CloseOnEscapeKey = true, BackdropClick = false };

        /// <summary>
        /// Asks for confirmation and, on Yes, replaces the template with a fresh one rooted at the
        /// first connection's left side. This matches OnInitializedAsync but skips the
        /// dynamic-template lookup. Any answer other than Yes leaves the current template
        /// untouched.
        /// </summary>
        protected virtual async Task New()
        {
            if (await PopupService.ShowMessageDialog<ReportingLanguageModel>(DialogType.YesNo, lm => lm.QueryEditor.NewQueryConfirmation) != PopupDialogResult.Yes)
            {
                return;
            }

            // The new template must be assigned before OnTargetChanged, which writes the column
            // list into whatever ReportTemplate currently holds.
            ReportTemplate = new ReportTemplate();
            MultiTarget newTarget = new() { TypeName = TargetConnections[0].LeftSideTypeName, QueryTypeName = TargetConnections[0].LeftSideTypeName, TargetDisplayName = TargetConnections[0].LeftSideDisplayName };
            OnTargetChanged(newTarget);
        }
        /// <summary>
        /// Lists the stored templates in a load dialog and adopts the chosen one. Cancelling, or
        /// getting no data back, keeps the current template.
        /// </summary>
        protected virtual async Task Load()
        {
            IEnumerable<ReportTemplate> savedTemplates = await ReportTemplateService.Get();
            DialogParameters parameters = new() { { "SavedTemplates", savedTemplates } };

            DialogResult dialogResult = await DialogService.Show<LoadTemplateDialog>(LocalizationService.GetString<ReportingLanguageModel>(x => x.QueryEditor.LoadQuery), parameters, dialogOptions).Result;

            if (dialogResult.Canceled)
            {
                return;
            }

            if (dialogResult.Data == null)
            {
                return;
            }

            ReportTemplate = (ReportTemplate)dialogResult.Data;

            // Copies the loaded template's ColumnList into its target tree so ColumnNames and
            // Orderings match what was stored; when ColumnList is null, the target keeps its own
            // values.
            UpdateColumnNamesInTarget();

            // Re-derives query type and display names from TargetConnections. Because the lookup
            // uses First, this throws if the root type or any child ConnectionId has no loaded
            // connection.
            UpdateQueryTypeNamesInTarget();

            QueryExecuted = false;
        }

        /// <summary>
        /// Returns true when no requirements are given (null or empty list) and false at the first
        /// requirement the target tree does not satisfy.
        /// </summary>
        private bool TargetContainsRequiredTypesAndColumns()
        {
            if (RequiredOutputTypeAndColumns == null)
            {
                return true;
            }
            foreach (RequiredOutputTypeAndColumns requiredOutputTypeAndColumn in RequiredOutputTypeAndColumns)
            {
                if (!RequiredTargetTypeAndColumnsAreSet(requiredOutputTypeAndColumn))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Collects every target in the tree whose QueryTypeName equals the required type. Returns
        /// true as soon as any of them has any required column name as a key. For required columns
        /// A and B, a matching target with only B passes; having no matching target, or matches
        /// with neither column, fails.
        /// </summary>
        private bool RequiredTargetTypeAndColumnsAreSet(RequiredOutputTypeAndColumns requiredOutputTypeAndColumn)
        {
            List<Target> targets = ReportTemplate.Target.GetTargets().Where(t => t.QueryTypeName == requiredOutputTypeAndColumn.RequiredTypeName).ToList();
            if (targets.Count == 0)
            {
                return false;
            }
            foreach (Target target in targets)
            {
                foreach (string requiredColumn in requiredOutputTypeAndColumn.RequiredColumnNames)
                {
                    if (target.ColumnNames.ContainsKey(requiredColumn))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a TargetColumnList tree mirroring the target tree. Each node gets a new
        /// dictionary copied from the target's ColumnNames, plus its Orderings, and children are
        /// added in the same order as the target's Children. UpdateColumnNamesInChildTarget later
        /// relies on that positional match.
        /// </summary>
        private TargetColumnList CreateColumnListFromTarget()
        {
            TargetColumnList columnList = new()
            {
                Properties = ReportTemplate.Target.ColumnNames.ToDictionary(x => x.Key, x => x.Value),
                Orderings = ReportTemplate.Target.Orderings,
                Children = []
            };

            foreach (Target childTarget in ReportTemplate.Target.Children)
            {
                AddColumnListChildren(columnList, childTarget);
            }

            return columnList;
        }

        /// <summary>
        /// Recursive step: appends one node for the given target to parent.Children, then recurses
        /// into its child connections, so depth and order follow the target tree.
        /// </summary>
        private static void AddColumnListChildren(TargetColumnList parent, Target columnListTarget)
        {
            TargetColumnList columnList = new()
            {
                Properties = columnListTarget.ColumnNames.ToDictionary(x => x.Key, x => x.Value),
                Orderings = columnListTarget.Orderings,
                Children = []
            };

            parent.Children.Add(columnList);

            foreach (TargetConnection childTarget in columnListTarget.Children)
            {
                AddColumnListChildren(columnList, childTarget);
            }
        }

        /// <summary>
        /// Inverse of CreateColumnListFromTarget: writes the stored column list back into the
        /// target tree. Does nothing when the template has no column list.
        /// </summary>
        protected void UpdateColumnNamesInTarget()
        {
            if (ReportTemplate.ColumnList == null)
            {
                return;
            }

            UpdateColumnNamesInChildTarget(ReportTemplate.ColumnList, ReportTemplate.Target);
        }

        /// <summary>
        /// Pairs column-list nodes with targets by index, so at each level the column list must
        /// have at least as many children as the target; extra column-list children are ignored.
        /// Each target receives a fresh copy of the node's properties dictionary.
        /// </summary>
        private static void UpdateColumnNamesInChildTarget(TargetColumnList columnList, Target childTarget)
        {
            childTarget.ColumnNames = columnList.Properties.ToDictionary(x => x.Key, x => x.Value);
            childTarget.Orderings = columnList.Orderings;
            for (int i = 0; i < childTarget.Children.Count; i++)
            {
                UpdateColumnNamesInChildTarget(columnList.Children[i], childTarget.Children[i]);
            }
        }

        /// <summary>
        /// Asks for confirmation, naming the template, then deletes it by EntryId. If the service
        /// reports failure, the current template stays in place.
        /// </summary>
        protected virtual async Task Delete()
        {
            string templateName = LocalizationService.GetString(ReportTemplate.Name);

            if (await PopupService.ShowMessageDialog<ReportingLanguageModel>(DialogType.YesNo, lm => lm.QueryEditor.DeleteQueryConfirmation, templateName) != PopupDialogResult.Yes)
            {
                return;
            }

            if (!await ReportTemplateService.Delete(ReportTemplate.EntryId, OperationSuccess))
            {
                return;
            }

            // After deletion the editor starts a new, unsaved template with the default root, and
            // OnTargetChanged rebuilds the column list from it.
            ReportTemplate = new ReportTemplate();
            MultiTarget newTarget = new() { TypeName = TargetConnections[0].LeftSideTypeName, QueryTypeName = TargetConnections[0].LeftSideTypeName, TargetDisplayName = TargetConnections[0].LeftSideDisplayName };
            OnTargetChanged(newTarget);
        }

        /// <summary>
        /// Overwrites the stored template with the current one after letting the user edit its name
        /// and description. Unsaved templates (EntryId 0) are ignored here, and the button is
        /// disabled for them as well.
        /// </summary>
        private async Task Update()
        {
            if (ReportTemplate.EntryId == 0)
            {
                return;
            }

            (LocalizedString, LocalizedString)? templateNameAndDescription = await ShowSaveDialog();

            if (templateNameAndDescription == null)
            {
                return;
            }

            ReportTemplate.Name = templateNameAndDescription.Value.Item1;
            ReportTemplate.Description = templateNameAndDescription.Value.Item2;

            // OperationSuccess is passed to the service as the callback that shows the success
            // toast.
            await ReportTemplateService.Update(ReportTemplate.EntryId, ReportTemplate, ReportTemplate, null, null, OperationSuccess);

            QueryExecuted = false;
        }

        /// <summary>
        /// Calls Create with the name and description entered in the dialog, whether or not the
        /// current template already has an EntryId. The returned template replaces ReportTemplate
        /// and is then normalized the same way as a loaded one.
        /// </summary>
        private async Task Save()
        {
            (LocalizedString, LocalizedString)? templateNameAndDescription = await ShowSaveDialog();

            if (templateNameAndDescription == null)
            {
                return;
            }

            ReportTemplate.Name = templateNameAndDescription.Value.Item1;
            ReportTemplate.Description = templateNameAndDescription.Value.Item2;

            ReportTemplate = await ReportTemplateService.Create(ReportTemplate, OperationSuccess);

            UpdateColumnNamesInTarget();

            UpdateQueryTypeNamesInTarget();

            QueryExecuted = false;
        }

        /// <summary>
        /// Opens the save dialog prefilled with the current name and description, using empty
        /// localized strings when they are null. Returns the (name, description) pair from the
        /// dialog, or null if it was cancelled.
        /// </summary>
        private async Task<(LocalizedString, LocalizedString)?> ShowSaveDialog()
        {
            DialogParameters parameters = new() { { "TemplateName", ReportTemplate.Name ?? [] }, { "TemplateDescription", ReportTemplate.Description ?? [] } };

            DialogResult dialogResult = await DialogService.Show<SaveTemplateDialog>(LocalizationService.GetString<ReportingLanguageModel>(x => x.QueryEditor.SaveQuery), parameters, dialogOptions).Result;

            if (dialogResult.Canceled)
            {
                return null;
            }

            // Casts the dialog's Data to the tuple type, so a non-cancelled result is expected to
            // carry exactly that pair.
            return ((LocalizedString, LocalizedString))dialogResult.Data;
        }

        /// <summary>
        /// Callback used for create, update and delete; all three show the same save-success toast
        /// text.
        /// </summary>
        private Task OperationSuccess(BackendResult response)
        {
            PopupService.ShowToast<ReportingLanguageModel>(ToastType.Success, lm => lm.QueryEditor.SaveSucess);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Checks the required types first; if any are missing, it shows a warning listing them
        /// instead of querying. Otherwise it counts rows for the current target. DatasetCount takes
        /// the returned value, while QueryExecuted is set by the callback and only on success.
        /// </summary>
        private async Task RunQuery()
        {
            if (!TargetContainsRequiredTypesAndColumns())
            {
                await PopupService.ShowMessageDialog(new PopupSettings { Title = LocalizationService.GetString<ReportingLanguageModel>(lm => lm.QueryEditor.InvalidQuery), Type = DialogType.Warning }, RequredTargetMissingMessageRenderer);
                return;
            }
            DatasetCount = await AdvancedQueryService.QueryCount(ReportTemplate.Target, QueryExecutedSucessfully);
        }

        private Task QueryExecutedSucessfully(BackendResult response)
        {
            if (response.IsSuccessful)
            {
                QueryExecuted = true;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sets the root's QueryTypeName to its TypeName and takes its display name from the
        /// connection whose left side matches, then walks every child connection. Needs matching
        /// entries in TargetConnections, which holds at most the 200 connections loaded at start.
        /// </summary>
        protected void UpdateQueryTypeNamesInTarget()
        {
            ReportTemplate.Target.QueryTypeName = ReportTemplate.Target.TypeName;
            QueryTargetConnection conn = TargetConnections.First(c => c.LeftSideTypeName == ReportTemplate.Target.TypeName);
            ReportTemplate.Target.TargetDisplayName = conn.LeftSideDisplayName;
            foreach (TargetConnection child in ReportTemplate.Target.Children)
            {
                UpdateQueryTypeNamesInChildTarget(child);
            }
        }

        /// <summary>
        /// Resolves each child by its ConnectionId and takes its query type and display name from
        /// that connection's right side. Its own children are handled recursively.
        /// </summary>
        private void UpdateQueryTypeNamesInChildTarget(TargetConnection childTarget)
        {
            QueryTargetConnection conn = TargetConnections.First(c => c.EntryId == childTarget.ConnectionId);
            childTarget.QueryTypeName = conn.RightSideTypeName;
            childTarget.TargetDisplayName = conn.RightSideDisplayName;

            foreach (TargetConnection child in childTarget.Children)
            {
                UpdateQueryTypeNamesInChildTarget(child);
            }
        }

        /// <summary>
        /// Body of the invalid-query warning. It is shown only after validation fails, which
        /// requires a non-null RequiredOutputTypeAndColumns, so the loop below can iterate it. Each
        /// requirement gets one line per connection that has the required type on either side, so a
        /// type present in three connections is listed three times.
        /// </summary>
        protected RenderFragment RequredTargetMissingMessageRenderer => builder =>
        {
            builder.OpenComponent<MudPaper>(0);
            builder.AddAttribute(1, "Class", "pa-2");
            builder.AddAttribute(2, "Elevation", 0);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(paperBuilder =>
            {
                paperBuilder.OpenComponent<MudText>(4);
                paperBuilder.AddAttribute(5, "Typo", Typo.body2);
                paperBuilder.AddAttribute(6, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(7, LocalizationService.GetString<ReportingLanguageModel>(lm => lm.QueryEditor.QueryRequiredOutputTypeAndColumns))));
                paperBuilder.CloseComponent();
                foreach (RequiredOutputTypeAndColumns requiredOutputTypeAndColumn in RequiredOutputTypeAndColumns)
                {
                    foreach (QueryTargetConnection conn in TargetConnections.Where(c => c.LeftSideTypeName == requiredOutputTypeAndColumn.RequiredTypeName || c.RightSideTypeName == requiredOutputTypeAndColumn.RequiredTypeName))
                    {
                        paperBuilder.OpenComponent<MudText>(8);
                        paperBuilder.AddAttribute(9, "Typo", Typo.body2);
                        paperBuilder.AddAttribute(10, "ChildContent", (RenderFragment)(textBuilder =>
                        {
                            // Takes the display name from whichever side of the connection carries
                            // the required type, preferring the left side when both match.
                            textBuilder.AddContent(11, conn.LeftSideTypeName == requiredOutputTypeAndColumn.RequiredTypeName ? LocalizationService.GetString(conn.LeftSideDisplayName) : LocalizationService.GetString(conn.RightSideDisplayName));
                            textBuilder.AddContent(12, " ");
                            textBuilder.OpenElement(13, "b");
                            textBuilder.AddContent(14, "(");
                            // Required column names appear comma-separated without spaces, inside
                            // bold parentheses, e.g. (A,B).
                            textBuilder.AddContent(15, string.Join(",", requiredOutputTypeAndColumn.RequiredColumnNames));
                            textBuilder.AddContent(16, ")");
                            textBuilder.CloseElement();
                        }));
                        paperBuilder.CloseComponent();
                    }
                }
            }));
            builder.CloseComponent();
        };

        #endregion Methods
    }
}
