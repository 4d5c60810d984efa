/*
 * Blazor page that lets a signed-in user pick a precompiled report template, fill in one input per
 * template parameter and request an Excel export of that report. The template picker calls
 * SearchTemplate and SearchTemplateCount as the user types, and a chosen template goes through
 * SelectTemplate, which rebuilds the parameter dictionary with every value empty. Each
 * DynamicInput writes back through ChangeValue, and the export button stays disabled until every
 * parameter has a value. Export turns the values into strings and sends them with the template id
 * to the reporting service, while Clear drops both the template and its parameters and hides the
 * parameter section again.
 */
using Velranex.Core.Models.Technical.Query;
using Velranex.Core.Views.Components.Base;
using Velranex.Core.Views.Layouts;
using Velranex.Reporting.Interfaces;
using Velranex.Reporting.Models.Language;
using Velranex.Reporting.Models.PrecompiledReportTemplate;
using Velranex.Reporting.Models.Query.QueryCondition;
using Velranex.Reporting.Models.Reporting;
using Velranex.Reporting.Models.Ui;
using Velranex.Reporting.Shared;
using Velranex.Core.Shared.General;
using Velranex.Core.Views.Components.General;
using Velranex.Core.Views.Components.General.DynamicInput;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Velranex.Core.Interfaces.Services;
using Velranex.Core.Models.Language;
using MudBlazor;

namespace Velranex.Reporting.Views.Pages;

/// <summary>
/// Page for executing precompiled reports
/// </summary>
[Route("/precompiled-reporting")]
[Authorize]
[Layout(typeof(AuthorizedLayout))]
public class PrecompiledReporting : UiElement
{
    #region Injects

    /// <summary>
    /// Navigation manager
    /// </summary>
    [Inject]
    private NavigationManager navigationManager { get; set; } = null!;
    
    /// <summary>
    /// Template service
    /// </summary>
    [Inject]
    protected IPrecompiledReportTemplateService TemplateService { get; set; } = null!;
    
    /// <summary>
    /// Reporting service
    /// </summary>
    [Inject]
    protected IReportService ReportingService { get; set; } = null!;

    /// <summary>
    /// Localization service
    /// </summary>
    [Inject]
    protected ILocalizationService Localization { get; set; } = null!;
    
    #endregion
    
    #region Properties
    
    /// <inheritdoc />
    public override Func<IReadOnlyDictionary<string, Core.Models.UI.UiSettingsModel>, object> UiSettingsSelector =>
        CreateUiSettingsSelector<ReportingUiSettingsModel>(x => x?.PrecompiledReport);

    #endregion
    
    #region Fields
    
    /// <summary>
    /// Selected template
    /// </summary>
    private PrecompiledReportTemplate? selectedTemplate;

    /// <summary>
    /// Template query parameters
    /// </summary>
    private Dictionary<string, object?>? parameters;

    /// <summary>
    /// Indicates if page is loading
    /// </summary>
    private bool isLoading;
    
    /// <summary>
    /// Maps query condition types to input types
    /// </summary>
    private readonly Dictionary<ParameterValueType, InputVariableType> queryConditionTypeToInputType = new ()
    {
        { ParameterValueType.Text, InputVariableType.Text },
        { ParameterValueType.Bool, InputVariableType.Boolean },
        { ParameterValueType.Double, InputVariableType.NumberDouble },
        { ParameterValueType.Decimal, InputVariableType.NumberDecimal },
        { ParameterValueType.Guid, InputVariableType.Guid },
        { ParameterValueType.Int, InputVariableType.NumberInt },
        { ParameterValueType.DateTime, InputVariableType.DateTime },
        { ParameterValueType.ObjectIdEntity, InputVariableType.ObjectId },
    };
    #endregion
    #region Methods
    
    /// <summary>
    /// Search template by name
    /// </summary>
    /// <param name="input">Searched name</param>
    /// <returns>List of matching templates</returns>
    private async Task<IEnumerable<PrecompiledReportTemplate>> SearchTemplate(string? input)
    {
        // Results are ordered by EntryId so that the ten suggestions come back in the same order
        // on each search, and the limit caps one search at ten templates.
        var query = QueryObject.CreateNew()
            .AddOrder(nameof(PrecompiledReportTemplate.EntryId), OrderDirection.Asc)
            .AddLimit(10);
        
        // A null or empty search text adds no filter, so an empty picker shows the first ten
        // templates by EntryId.
        if (!string.IsNullOrEmpty(input))
        {
            query.AddFilter(nameof(PrecompiledReportTemplate.Name), input, FilterType.Contains, false);
        }

        // The returned sequence is handed straight to the Autocomplete as its suggestion list.
        return await TemplateService.Get(query);
    }
    
    /// <summary>
    /// Count templates by name
    /// </summary>
    /// <param name="input">Searched name</param>
    /// <returns>Number of matching templates</returns>
    private async Task<int> SearchTemplateCount(string? input)
    {
        // This query has no order or limit, unlike the one in SearchTemplate, so the count covers
        // every matching template and not only the ten that are listed.
        var query = new QueryObject();
        
        // Uses the same name filter and the same null or empty rule as SearchTemplate, so the
        // count and the list describe the same set of templates.
        if (!string.IsNullOrEmpty(input))
        {
            query.AddFilter(nameof(PrecompiledReportTemplate.Name), input, FilterType.Contains, false);
        }

        // The service count is cast to int because the Autocomplete's ItemsCount delegate expects
        // an int.
        return (int)await TemplateService.GetCount(query);
    }
    
    /// <summary>
    /// Select template
    /// </summary>
    /// <param name="template">Template</param>
    private void SelectTemplate(PrecompiledReportTemplate? template)
    {
        // Passing null here is how the picker deselects a template, and it has the same effect as
        // Clear.
        selectedTemplate = template;
        // Each time a template is chosen the dictionary is rebuilt with one entry per template
        // parameter, every value set to null, so values typed for an earlier template are dropped.
        // These null values keep the export button disabled until the user fills each one in.
        parameters = template?.Parameters.ToDictionary(x => x.Key, _ => (object?)null);
    }
    
    /// <summary>
    /// Change parameter value
    /// </summary>
    /// <param name="key">Variable name</param>
    /// <param name="value">Value</param>
    private void ChangeValue(string key, object? value)
    {
        // Values for keys the current template does not define are ignored, and so is any call
        // after Clear, so the dictionary only ever holds the selected template's keys.
        if (parameters == null || !parameters.ContainsKey(key))
        {
            return;
        }
        
        parameters[key] = value;
    }
    
    /// <summary>
    /// Export result to an excel file
    /// </summary>
    private async Task Export()
    {
        // Without a template and its parameter dictionary there is nothing to export, so the
        // method returns without showing the loading overlay.
        if (selectedTemplate == null || parameters == null)
        {
            return;
        }
        // The loading overlay is shown while the Excel request runs. The flag is reset once the
        // call has ended, also when it throws.
        isLoading = true;
        
        // Each value is converted with its own ToString. For example, an int entered as 5 is sent
        // as "5". A null value makes this line throw, although the export button keeps normal use
        // from reaching it with an empty value.
        var report = new PrecompiledReport
        {
            TemplateId = selectedTemplate.EntryId,
            Parameters = parameters.ToDictionary(x => x.Key, x => x.Value?.ToString() ?? throw new Exception("A parameter may not be null!"))
        };

        try
        {
            // Whatever the service does with the Excel result happens inside this call, because
            // the page neither stores nor shows a return value.
            await ReportingService.GetPrecompiledExcel(report);
        }
        finally
        {
            isLoading = false;
        }
    }
    
    /// <summary>
    /// Clears template and query parameters
    /// </summary>
    private void Clear()
    {
        // Setting both fields to null makes the render hide the parameter section and clear the
        // template picker's selected value.
        selectedTemplate = null;
        parameters = null;
    }
    #endregion
    
    #region Rendering

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When the page is outside the current scope the user is sent to the index page and
        // nothing is rendered at all.
        if (!RenderInCurrentScope)
        {
            navigationManager.NavigateTo("./index");
            return;
        }

        // PageLoad receives the current isLoading flag on each render, and Export sets and resets
        // that flag.
        builder.OpenComponent<PageLoad>(0);
        builder.AddAttribute(1, "IsLoading", isLoading);
        builder.CloseComponent();

        builder.OpenComponent<ContentHeader>(2);
        // The page header and every other label come from the localization service, not from fixed
        // strings.
        builder.AddAttribute(3, "HeaderText", Localization.GetString<ReportingLanguageModel>(x => x.Menu.PrecompiledReporting));
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(4);
        builder.AddAttribute(5, "Class", "mt-4 pa-6");
        // The paper's content is built in two parts: the template picker, which always renders,
        // and the parameter grid, which renders only once a template is selected.
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(paperBuilder =>
        {
            paperBuilder.OpenComponent<MudGrid>(7);
            paperBuilder.AddAttribute(8, "ChildContent", (RenderFragment)(gridBuilder =>
            {
                gridBuilder.OpenComponent<MudItem>(9);
                gridBuilder.AddAttribute(10, "xs", 12);
                gridBuilder.AddAttribute(11, "ChildContent", (RenderFragment)(itemBuilder =>
                {
                    itemBuilder.OpenComponent<MudText>(12);
                    itemBuilder.AddAttribute(13, "Typo", Typo.h5);
                    itemBuilder.AddAttribute(14, "Align", Align.Center);
                    itemBuilder.AddAttribute(15, "ChildContent", (RenderFragment)(textBuilder =>
                    {
                        textBuilder.AddContent(16, Localization.GetString<ReportingLanguageModel>(x => x.PrecompiledReporting.TemplateSelect));
                    }));
                    itemBuilder.CloseComponent();
                }));
                gridBuilder.CloseComponent();

                gridBuilder.OpenComponent<MudItem>(18);
                gridBuilder.AddAttribute(19, "xs", 12);
                gridBuilder.AddAttribute(20, "ChildContent", (RenderFragment)(itemBuilder =>
                {
                    itemBuilder.OpenComponent<MudContainer>(21);
                    itemBuilder.AddAttribute(22, "MaxWidth", MaxWidth.Large);
                    itemBuilder.AddAttribute(23, "ChildContent", (RenderFragment)(containerBuilder =>
                    {
                        // The Autocomplete uses the template type for both its item and its value
                        // type, so the selected suggestion object itself becomes selectedTemplate.
                        containerBuilder.OpenComponent<Autocomplete<PrecompiledReportTemplate, PrecompiledReportTemplate>>(24);
                        containerBuilder.AddAttribute(25, "Label", Localization.GetString<ReportingLanguageModel>(x => x.PrecompiledReporting.Template));
                        // A template's Name is passed through the localization service before it
                        // is shown, not displayed as it is stored.
                        containerBuilder.AddAttribute(26, "ToStringFunc", new Func<PrecompiledReportTemplate, string>(x => Localization.GetString(x.Name)));
                        containerBuilder.AddAttribute(27, "SelectedValue", selectedTemplate);
                        // Selecting or clearing a suggestion runs SelectTemplate, which resets the
                        // parameters. The component is then rendered again with the new
                        // selectedTemplate passed back in as SelectedValue.
                        containerBuilder.AddAttribute(28, "SelectedValueChanged", EventCallback.Factory.Create<PrecompiledReportTemplate>(this, x => SelectTemplate(x)));
                        // The picker calls this delegate with the typed text to fill its
                        // suggestion list.
                        containerBuilder.AddAttribute(29, "SearchFunc", (Func<string, Task<IEnumerable<PrecompiledReportTemplate>>>)SearchTemplate);
                        // The picker calls this delegate with the same typed text to learn how
                        // many templates match in total.
                        containerBuilder.AddAttribute(30, "ItemsCount", (Func<string, Task<int>>)SearchTemplateCount);
                        containerBuilder.AddAttribute(31, "Margin", Margin.Dense);
                        containerBuilder.AddAttribute(32, "Variant", Variant.Outlined);
                        containerBuilder.CloseComponent();
                    }));
                    itemBuilder.CloseComponent();
                }));
                gridBuilder.CloseComponent();
            }));
            paperBuilder.CloseComponent();

            // This return only leaves the paper's child-content lambda, so the template picker
            // above has already been rendered when no template is selected.
            if (parameters == null || selectedTemplate == null)
            {
                return;
            }

            paperBuilder.OpenComponent<MudGrid>(33);
            paperBuilder.AddAttribute(34, "ChildContent", (RenderFragment)(gridBuilder =>
            {
                gridBuilder.OpenComponent<MudItem>(35);
                gridBuilder.AddAttribute(36, "xs", 12);
                gridBuilder.AddAttribute(37, "ChildContent", (RenderFragment)(itemBuilder =>
                {
                    itemBuilder.OpenComponent<MudText>(38);
                    itemBuilder.AddAttribute(39, "Typo", Typo.h5);
                    itemBuilder.AddAttribute(40, "Align", Align.Center);
                    itemBuilder.AddAttribute(41, "ChildContent", (RenderFragment)(textBuilder =>
                    {
                        textBuilder.AddContent(42, Localization.GetString<ReportingLanguageModel>(x => x.PrecompiledReporting.ParametersAdd));
                    }));
                    itemBuilder.CloseComponent();
                }));
                gridBuilder.CloseComponent();

                // One input is rendered for each template parameter. The sequence numbers from 43
                // to 55 repeat on every pass, as Blazor expects for a loop inside one source
                // position.
                foreach (KeyValuePair<string, ConditionParameter> item in selectedTemplate.Parameters)
                {
                    gridBuilder.OpenComponent<MudItem>(43);
                    gridBuilder.AddAttribute(44, "xs", 12);
                    gridBuilder.AddAttribute(45, "sm", 6);
                    gridBuilder.AddAttribute(46, "md", 4);
                    gridBuilder.AddAttribute(47, "ChildContent", (RenderFragment)(itemBuilder =>
                    {
                        itemBuilder.OpenComponent<DynamicInput>(48);
                        // The label shows the raw parameter key followed by its localized name,
                        // and the helper text falls back to an empty string when the description
                        // has no translation.
                        itemBuilder.AddAttribute(49, "Label", item.Key + " - " + Localization.GetString(item.Value.Name));
                        itemBuilder.AddAttribute(50, "HelperText", Localization.GetStringOrDefault(item.Value.Description, ""));
                        itemBuilder.AddAttribute(51, "Required", true);
                        // Reading by key is sound here because SelectTemplate built the dictionary
                        // from this same template's parameter keys.
                        itemBuilder.AddAttribute(52, "Value", parameters[item.Key]);
                        // Each callback captures its own loop item, so a change in one input
                        // updates only that parameter's key.
                        itemBuilder.AddAttribute(53, "ValueChanged", EventCallback.Factory.Create<object>(this, x => ChangeValue(item.Key, x)));
                        // The parameter's value type picks the kind of input through the map
                        // declared above. A value type that is not in the map makes the indexer
                        // throw during rendering.
                        itemBuilder.AddAttribute(54, "InputType", queryConditionTypeToInputType[item.Value.ValueType]);
                        itemBuilder.AddAttribute(55, "Variant", Variant.Outlined);
                        itemBuilder.CloseComponent();
                    }));
                    gridBuilder.CloseComponent();
                }

                gridBuilder.OpenComponent<MudItem>(56);
                gridBuilder.AddAttribute(57, "xs", 12);
                gridBuilder.AddAttribute(58, "ChildContent", (RenderFragment)(itemBuilder =>
                {
                    itemBuilder.OpenComponent<MudStack>(59);
                    itemBuilder.AddAttribute(60, "Justify", Justify.FlexEnd);
                    itemBuilder.AddAttribute(61, "Row", true);
                    itemBuilder.AddAttribute(62, "ChildContent", (RenderFragment)(stackBuilder =>
                    {
                        stackBuilder.OpenComponent<MudButton>(63);
                        // The export button stays disabled while any parameter is still null. Each
                        // ChangeValue callback causes a new render, so the button becomes enabled
                        // as soon as the last value is entered.
                        stackBuilder.AddAttribute(64, "Disabled", parameters.Any(x => x.Value == null));
                        // Export is asynchronous, and the callback runs it with the page as its
                        // receiver, so the page renders again when the handler completes.
                        stackBuilder.AddAttribute(65, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Export));
                        stackBuilder.AddAttribute(66, "Variant", Variant.Filled);
                        stackBuilder.AddAttribute(67, "Color", Color.Primary);
                        stackBuilder.AddAttribute(68, "ChildContent", (RenderFragment)(buttonBuilder =>
                        {
                            buttonBuilder.AddContent(69, Localization.GetString<CoreLanguageModel>(x => x.General.ExcelExport));
                        }));
                        stackBuilder.CloseComponent();

                        stackBuilder.OpenComponent<MudButton>(71);
                        // Cancel runs Clear, which empties both the template and its parameters
                        // and leaves only the picker visible.
                        stackBuilder.AddAttribute(72, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Clear));
                        stackBuilder.AddAttribute(73, "Variant", Variant.Filled);
                        stackBuilder.AddAttribute(74, "Color", Color.Default);
                        stackBuilder.AddAttribute(75, "ChildContent", (RenderFragment)(buttonBuilder =>
                        {
                            buttonBuilder.AddContent(76, Localization.GetString<CoreLanguageModel>(x => x.General.Cancel));
                        }));
                        stackBuilder.CloseComponent();
                    }));
                    itemBuilder.CloseComponent();
                }));
                gridBuilder.CloseComponent();
            }));
            paperBuilder.CloseComponent();
        }));
        // This closes the MudPaper that holds both the picker grid and the parameter grid.
        builder.CloseComponent();
    }

    #endregion
}
