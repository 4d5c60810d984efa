/*
 * Renders one saved query filter condition as an expanded tree item and keeps its parameter values
 * in step with the saved form. OnParametersSet reads the saved data from QueryFilter, picks the
 * matching condition from QueryConditions by identifier, and pairs the saved values with the
 * condition's parameters by position. BuildRenderTree then shows a remove button, the localized
 * condition name, and one editor per parameter, chosen by the parameter's type. Editor changes
 * come back through ConditionParameterUpdated, which writes the value into the saved list at the
 * same index and notifies the parent through FilterUpdated.
 */
using Velranex.Core.Models.Language;
using Velranex.Reporting.Models.Language;
using Velranex.Reporting.Models.Query.QueryCondition;
using Velranex.Reporting.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using ConditionParameter = Velranex.Reporting.Models.Query.QueryCondition.ConditionParameter;
using RemoteListConditionParameter = Velranex.Reporting.Models.Query.QueryCondition.RemoteListConditionParameter;

namespace Velranex.Reporting.Views.Components.QueryFilter;

public class QueryConditionComponent : QueryFilterComponentbase
{
	/// <summary>
	/// Raised with no payload after each parameter change, once the new value is already stored in
	/// savedConditionDto.Parameters.
	/// </summary>
	[Parameter] public EventCallback FilterUpdated { get; set; } = new();

	/// <summary>
	/// Saved form of this filter. Its Parameters list is indexed in the same order as
	/// queryCondition.Parameters.
	/// </summary>
	private SavedConditionDto savedConditionDto = null!;
	/// <summary>
	/// Stays null when no condition matches the saved identifier, and then nothing is rendered.
	/// </summary>
	private QueryCondition queryCondition = null!;

	protected override void OnParametersSet()
	{
		// With no conditions available there is nothing to match, so both fields keep whatever
		// they held before.
		if (QueryConditions.Count <= 0)
			return;

		savedConditionDto = GetFilterAs<SavedConditionDto>(QueryFilter);
		// Keeps the result of Clone rather than the entry in QueryConditions, so the parameter
		// values set below go onto that result.
		this.queryCondition = QueryConditions.FirstOrDefault(c => c.EntryId == savedConditionDto.Identifier)?.Clone()!;

		if (this.queryCondition is null)
			return;

		// Saved values are matched to parameters purely by position. For example, saved [5, "x"]
		// against two parameters gives the first parameter the Value 5 and the second "x".
		if (savedConditionDto.Parameters.Count == queryCondition.Parameters.Count)
		{
			for (int i = 0; i < queryCondition.Parameters.Count; i++)
				queryCondition.Parameters[i].Value = savedConditionDto.Parameters[i];

			return;
		}

		// When the counts differ, the saved list is rebuilt from the parameters, using each
		// current Value or the helper's initial value when that is null. Every index an editor
		// reports then exists in the list.
		savedConditionDto.Parameters = queryCondition.Parameters.Select(p => p.Value ?? QueryFilterHelper.GetInitialValue(p)).ToList();
	}

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		// Null until OnParametersSet finds a matching condition.
		if (queryCondition is not null)
		{
			builder.OpenComponent<MudTreeViewItem<string>>(0);
			builder.AddAttribute(1, "Expanded", true);
			builder.AddAttribute(2, "Style", "overflow-y: hidden; overflow-x: hidden");
			builder.AddAttribute(3, "BodyContent", (RenderFragment<MudTreeViewItem<string>>) ((MudTreeViewItem<string> context) => delegate (RenderTreeBuilder bodyBuilder)
			{
				bodyBuilder.OpenComponent<MudStack>(4);
				bodyBuilder.AddAttribute(5, "Row", true);
				bodyBuilder.AddAttribute(6, "Spacing", 2);
				bodyBuilder.AddAttribute(7, "ChildContent", (RenderFragment) delegate (RenderTreeBuilder stackBuilder)
				{
					stackBuilder.OpenComponent<MudIconButton>(8);
					stackBuilder.AddAttribute(9, "Color", Color.Error);
					stackBuilder.AddAttribute(10, "Size", Size.Small);
					stackBuilder.AddAttribute(11, "DropShadow", false);
					stackBuilder.AddAttribute(12, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z\"/>");
					stackBuilder.AddAttribute(13, "Variant", Variant.Filled);
					stackBuilder.AddAttribute(14, "Title", LocalizationService.GetString<CoreLanguageModel>(x => x.General.Delete));
					// Removal is handled by the inherited RemoveClick callback, and this component
					// does not change its own state here.
					stackBuilder.AddAttribute(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveClick.InvokeAsync()));
					stackBuilder.CloseComponent();
					stackBuilder.AddMarkupContent(16, "\r\n                ");
					stackBuilder.OpenComponent<MudText>(17);
					stackBuilder.AddAttribute(18, "Class", "mr-2");
					stackBuilder.AddAttribute(19, "Typo", Typo.body1);
					stackBuilder.AddAttribute(20, "ChildContent", (RenderFragment) delegate (RenderTreeBuilder textBuilder)
					{
						textBuilder.AddContent(21, LocalizationService.GetString(queryCondition.Name));
					});
					stackBuilder.CloseComponent();
				});
				bodyBuilder.CloseComponent();
			}));
			builder.AddAttribute(22, "ChildContent", (RenderFragment) delegate (RenderTreeBuilder childBuilder)
			{
				childBuilder.OpenElement(23, "div");
				childBuilder.AddAttribute(24, "style", "overflow-y: hidden; overflow-x: hidden;");
				childBuilder.AddAttribute(25, "class", "mt-5");
				// Conditions without parameters get a warning icon and a localized notice instead
				// of editors.
				if (queryCondition.Parameters.Count > 0)
				{
					for (int i = 0; i < queryCondition.Parameters.Count; i++)
					{
						int index = i;
						// Remote list parameters are tested first, then local list ones. Every
						// other parameter type falls back to the general parameter editor. Each
						// editor gets its index, which it reports back together with the new
						// value.
						if (queryCondition.Parameters[index] is RemoteListConditionParameter remoteParameter)
						{
							childBuilder.OpenComponent<QueryConditionRemoteSelectComponent>(26);
							childBuilder.AddAttribute(27, "ParameterIndex", index);
							childBuilder.AddAttribute(28, "ConditionParameter", remoteParameter);
							childBuilder.AddAttribute(29, "ConditionParameterUpdated", EventCallback.Factory.Create<(int ParameterIndex, object NewValue)>(this, ConditionParameterUpdated));
							childBuilder.CloseComponent();
						}
						else if (queryCondition.Parameters[index] is LocalListConditionParameter localParameter)
						{
							childBuilder.OpenComponent<QueryConditionLocalSelectComponent>(30);
							childBuilder.AddAttribute(31, "ParameterIndex", index);
							childBuilder.AddAttribute(32, "ConditionParameter", localParameter);
							childBuilder.AddAttribute(33, "ConditionParameterUpdated", EventCallback.Factory.Create<(int ParameterIndex, object NewValue)>(this, ConditionParameterUpdated));
							childBuilder.CloseComponent();
						}
						else
						{
							childBuilder.OpenComponent<QueryConditionParameterComponent>(34);
							childBuilder.AddAttribute(35, "ParameterIndex", index);
							childBuilder.AddAttribute(36, "ConditionParameter", queryCondition.Parameters[index]);
							childBuilder.AddAttribute(37, "ConditionParameterUpdated", EventCallback.Factory.Create<(int ParameterIndex, object NewValue)>(this, ConditionParameterUpdated));
							childBuilder.CloseComponent();
						}
					}
				}
				else
				{
					childBuilder.OpenComponent<MudStack>(38);
					childBuilder.AddAttribute(39, "Row", true);
					childBuilder.AddAttribute(40, "Spacing", 1);
					childBuilder.AddAttribute(41, "ChildContent", (RenderFragment)delegate(RenderTreeBuilder stackBuilder)
					{
						stackBuilder.OpenComponent<MudIcon>(42);
						stackBuilder.AddAttribute(43, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19.35 10.04C18.67 6.59 15.64 4 12 4c-1.48 0-2.85.43-4.01 1.17l1.46 1.46C10.21 6.23 11.08 6 12 6c3.04 0 5.5 2.46 5.5 5.5v.5H19c1.66 0 3 1.34 3 3 0 1.13-.64 2.11-1.56 2.62l1.45 1.45C23.16 18.16 24 16.68 24 15c0-2.64-2.05-4.78-4.65-4.96zM3 5.27l2.75 2.74C2.56 8.15 0 10.77 0 14c0 3.31 2.69 6 6 6h11.73l2 2L21 20.73 4.27 4 3 5.27zM7.73 10l8 8H6c-2.21 0-4-1.79-4-4s1.79-4 4-4h1.73z\"/>");
						stackBuilder.AddAttribute(44, "Color", Color.Warning);
						stackBuilder.AddAttribute(45, "Size", Size.Small);
						stackBuilder.CloseComponent();
						stackBuilder.AddMarkupContent(46, "\r\n                        ");
						stackBuilder.OpenComponent<MudText>(47);
						stackBuilder.AddAttribute(48, "Typo", Typo.body1);
						stackBuilder.AddAttribute(49, "ChildContent", (RenderFragment)delegate(RenderTreeBuilder textBuilder)
						{
							textBuilder.AddContent(50, LocalizationService.GetString<ReportingLanguageModel>(x => x.QueryEditor.NoParametersForCondition));
						});
						stackBuilder.CloseComponent();
					});
					childBuilder.CloseComponent();
				}
				childBuilder.CloseElement();
			});
			builder.CloseComponent();
		}
	}

	private async Task ConditionParameterUpdated((int ParameterIndex, object value) changedParam)
	{
		// Relies on OnParametersSet having made the saved list as long as the parameter list. Only
		// the saved list changes here, and the values in queryCondition.Parameters are left as
		// they are.
		savedConditionDto.Parameters[changedParam.ParameterIndex] = changedParam.value;

		await FilterUpdated.InvokeAsync();
	}
}
