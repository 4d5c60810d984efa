/*
 * Offers a single-select autocomplete over remote records, drawing on base data, users or user
 * roles according to the parameter's source type. OnInitializedAsync resolves the record type and,
 * by reflection, the properties named by ItemsLabelField and ItemsValueField; Search and
 * LoadListById build queries that GetRemoteList sends to the matching service. The autocomplete
 * shows each record through GetLabel and keys it by the value property, and a selection is written
 * onto ConditionParameter and reported with ParameterIndex. If any resolution step fails, the
 * fields stay null and searches return empty lists.
 */
using System.Reflection;
using Velranex.Core.Interfaces.Services;
using Velranex.Core.Models.Technical.Query;
using Velranex.Core.Shared.General;
using Velranex.Core.Views.Components.General;
using Velranex.Core.Views.ViewLogic;
using Velranex.Reporting.Models.Query.QueryCondition;
using Velranex.Reporting.Shared;
using Velranex.Reporting.Views.Components.QueryFilter;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using Velranex.Core.Models.User;
using Velranex.Core.Models.General.BaseClasses;

namespace Velranex.Reporting.Views.Components.QueryFilter;

public class QueryConditionRemoteSelectComponent : ComponentBase
{
    [Inject] private ILocalizationService LocalizationService { get; set; } = null!;
    [Inject] private IBaseService BaseService { get; set; } = null!;
    [Inject] private IUserService UserService { get; set; } = null!;
    [Inject] private PopupService PopupService { get; set; } = null!;
    [Inject] private IUserRoleService UserRoleService { get; set; } = null!;

    [Parameter] public RemoteListConditionParameter ConditionParameter { get; set; } = null!;
    [Parameter] public int ParameterIndex { get; set; }
    [Parameter] public EventCallback<(int index, object value)> ConditionParameterUpdated { get; set; }
 
    protected override async Task OnInitializedAsync()
    {
        // An empty ItemsSourcePath ends resolution for every source type, including User and
        // UserRole, whose types do not depend on it.
        if (string.IsNullOrEmpty(ConditionParameter.ItemsSourcePath))
            return;

        _itemType = await GetItemType();
        if (_itemType == null)
            return;

        // GetProperty matches case-sensitively and returns null when no public property has the
        // configured name.
        _labelProp = _itemType.GetProperty(ConditionParameter.ItemsLabelField);
        _valueProp = _itemType.GetProperty(ConditionParameter.ItemsValueField);
        if (_valueProp == null || _labelProp == null)
            return;
    }

    private async Task<Type?> GetItemType()
    {
        // BaseData looks up the type by name through the base service; users and roles have fixed
        // types, and any other source type yields null.
        switch (ConditionParameter.ItemsSourceType)
        {
            case RemoteSourceType.BaseData:
                return await BaseService.GetBaseTypeByName(ConditionParameter.ItemsSourcePath);

            case RemoteSourceType.User:
                return typeof(UserBaseData);

            case RemoteSourceType.UserRole:
                return typeof(UserRole);

            default:
                return null;
        }
    }

    /// <summary>
    /// Set once in OnInitializedAsync; null means the label or value field could not be resolved.
    /// </summary>
    private PropertyInfo? _labelProp;
    private PropertyInfo? _valueProp;

    private async Task<IEnumerable<EntityBase>> LoadListById(IEnumerable<object?> idValues)
    {
        if (_valueProp == null)
            return new List<EntityBase>();

        // An In filter on the value field turns stored ids back into records; ids 3 and 7, for
        // example, fetch both matching records so their labels can be shown.
        QueryObject qo = new QueryObject();
        qo.AddFilter(ConditionParameter.ItemsValueField, idValues, FilterType.In);
        return await GetRemoteList(qo);
    }

    private System.Type? _itemType;

    private async Task<IEnumerable<EntityBase>> Search(string value)
    {
        if (_labelProp == null)
            return new List<EntityBase>();

        // At most ten suggestions come back per search; with empty search text no text filter is
        // added, so the first ten records that pass ItemsSourceQuery are offered.
        QueryObject qo = new QueryObject().AddLimit(10);
        if (!string.IsNullOrEmpty(ConditionParameter.ItemsSourceQuery))
            qo.AddFilter(ConditionParameter.ItemsSourceQuery);
        if (!string.IsNullOrEmpty(value))
        {
            // Users are filtered through a query parameter mapped from the label field, falling
            // back to the username query when the field has no mapping.
            if (ConditionParameter.ItemsSourceType == RemoteSourceType.User)
            {
                string searchProp = UserBaseData.GetQueryParameterForPropertyName(ConditionParameter.ItemsLabelField)
                                    ?? UserBaseData.USERNAME_QUERY;
                qo.AddFilter(searchProp, value);
            }
            else if (_labelProp.PropertyType.Name == "LocalizedString")
                qo.AddFilter($"{ConditionParameter.ItemsLabelField}.{LocalizationService.ChoseLanguage()}", value);
            else
                qo.AddFilter(ConditionParameter.ItemsLabelField, value, FilterType.Like);
        }

        return await GetRemoteList(qo);
    }

    private async Task<IEnumerable<EntityBase>> GetRemoteList(QueryObject queryObject)
    {
        // Cast is deferred, so an element that is not an EntityBase fails only when the result is
        // enumerated.
        if (_itemType == null)
            return new List<EntityBase>();
        switch (ConditionParameter.ItemsSourceType)
        {
            case RemoteSourceType.BaseData:
                return (await BaseService.GetBase(_itemType, queryObject)).Cast<EntityBase>();

            case RemoteSourceType.User:
                return (await UserService.GetUserBaseData(queryObject)).Cast<EntityBase>();

            case RemoteSourceType.UserRole:
                return (await UserRoleService.Get(queryObject)).Cast<EntityBase>();

            default:
                return new List<EntityBase>();
        }
    }

    private string GetLabel(EntityBase item)
    {
        if (item == null)
            return string.Empty;

        // LocalizedString values are translated and anything else uses ToString; a null item, an
        // unresolved property or a null value gives an empty label.
        object? value = _labelProp?.GetValue(item);

        if (value == null)
            return string.Empty;

        if (value is LocalizedString lstr)
        {
            return LocalizationService.GetString(lstr);
        }

        return value.ToString() ?? string.Empty;
    }

    private async Task ChangeValue(object input)
    {
        // Stores whatever the autocomplete reports as the selection, then notifies the parent with
        // ParameterIndex.
        ConditionParameter.Value = input;

        await ConditionParameterUpdated.InvokeAsync((ParameterIndex, ConditionParameter.Value));
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Autocomplete<object, EntityBase>>(0);
        builder.AddAttribute(1, "Variant", Variant.Outlined);
        builder.AddAttribute(2, "Margin", Margin.Dense);
        builder.AddAttribute(3, "HelperText", LocalizationService.GetStringOrDefault(ConditionParameter.Description, string.Empty));
        builder.AddAttribute(4, "SelectedValue", ConditionParameter.Value);
        builder.AddAttribute(5, "SelectedValueChanged", EventCallback.Factory.Create<object>(this, ChangeValue));
        builder.AddAttribute(6, "SelectionMode", VelranexSelectionMode.Single);
        builder.AddAttribute(7, "SearchFunc", new Func<string, Task<IEnumerable<EntityBase>>>(Search));
        builder.AddAttribute(8, "LoadListById", new Func<IEnumerable<object?>, Task<IEnumerable<EntityBase>>>(LoadListById));
        builder.AddAttribute(9, "Clearable", true);
        builder.AddAttribute(10, "ValuePropertySelector", new Func<EntityBase, object?>(e => _valueProp!.GetValue(e)));
        builder.AddAttribute(11, "ToStringFunc", new Func<EntityBase, string>(e => GetLabel(e)));
        builder.CloseComponent();
    }
}
