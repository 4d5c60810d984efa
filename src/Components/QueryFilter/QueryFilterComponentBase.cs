/*
 * Abstract base for query-filter editors, giving each one the filter being edited, its change
 * callback, the available conditions, a remove callback and the localization service.
 */
using System.Collections.Generic;
using Velranex.Core.Interfaces.Services;
using Velranex.Core.Views.Components.Base;
using Velranex.Reporting.Models.Query.QueryCondition;
using Velranex.Reporting.Shared;
using Microsoft.AspNetCore.Components;

namespace Velranex.Reporting.Views.Components.QueryFilter
{
    public abstract class QueryFilterComponentbase : FendaRaComponentBase
    {
        [Parameter, EditorRequired] public QueryFilterDto QueryFilter { get; set; } = null!;

        [Parameter] public EventCallback<QueryFilterDto?> QueryFilterChanged { get; set; }

        [Parameter] public List<Velranex.Reporting.Models.Query.QueryCondition.QueryCondition> QueryConditions { get; set; } = new();

        [Parameter] public EventCallback RemoveClick { get; set; }

        [Microsoft.AspNetCore.Components.Inject]protected ILocalizationService LocalizationService { get; set; } = null!;

        /// <summary>
        /// A direct cast: it throws InvalidCastException when the filter is not a T and returns
        /// null for a null filter.
        /// </summary>
        protected static T GetFilterAs<T>(QueryFilterDto dto) where T : QueryFilterDto => (T)dto;
    }
}
