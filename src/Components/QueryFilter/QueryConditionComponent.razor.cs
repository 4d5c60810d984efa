using Velranex.Reporting.Models.Query.QueryCondition;
using Velranex.Reporting.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using ConditionParameter = Velranex.Reporting.Models.Query.QueryCondition.ConditionParameter;
using RemoteListConditionParameter = Velranex.Reporting.Models.Query.QueryCondition.RemoteListConditionParameter;

namespace Velranex.Reporting.Views.Components.QueryFilter;

/// <summary>
/// Shows one saved condition as an expandable tree item. It has a delete button, one input per
/// parameter, and a notice when there are none. Each edit is stored back into the saved filter's
/// parameter list.
/// </summary>
public class QueryConditionComponent : QueryFilterComponentbase
{
	/// <summary>
	/// Raised after each parameter change has been written into savedConditionDto.
	/// </summary>
	[Parameter] public EventCallback FilterUpdated { get; set; } = new();

	private SavedConditionDto savedConditionDto = null!;
	private QueryCondition queryCondition = null!;

	protected override void OnParametersSet()
	{
		// With no conditions loaded there is nothing to match the saved filter against. The fields
		// stay as they were, and BuildRenderTree skips rendering while queryCondition is null.
		if (QueryConditions.Count <= 0)
			return;

		savedConditionDto = GetFilterAs<SavedConditionDto>(QueryFilter);
		// The condition is cloned so that writing the saved values into its parameters leaves the
		// shared entry in QueryConditions unchanged. If no entry has the saved Identifier, the
		// result is null and nothing renders.
		this.queryCondition = QueryConditions.FirstOrDefault(c => c.EntryId == savedConditionDto.Identifier)?.Clone()!;

		if (this.queryCondition is null)
			return;

		// Saved values are copied only when the counts match, because they are matched to
		// parameters by position. Value i goes to parameter i.
		if (savedConditionDto.Parameters.Count == queryCondition.Parameters.Count)
		{
			for (int i = 0; i < queryCondition.Parameters.Count; i++)
				queryCondition.Parameters[i].Value = savedConditionDto.Parameters[i];

			return;
		}

		// Counts differ, so the saved values cannot be matched by position. The saved list is
		// rebuilt from the condition's own values, with an initial value wherever a parameter has
		// none. For example, 3 saved values against 2 parameters gives a new list of 2.
		savedConditionDto.Parameters = queryCondition.Parameters.Select(p => p.Value ?? QueryFilterHelper.GetInitialValue(p)).ToList();
	}

	protected override void BuildRenderTree(RenderTreeBuilder __builder)
	{
		// Nothing renders until OnParametersSet has found a matching condition.
		if (queryCondition is not null)
		{
			__builder.OpenComponent<MudTreeViewItem<string>>(0);
			__builder.AddAttribute(1, "Expanded", (object) true);
			__builder.AddAttribute(2, "Style", "overflow-y: hidden; overflow-x: hidden");
			__builder.AddAttribute(3, "BodyContent", (RenderFragment<MudTreeViewItem<string>>) ((MudTreeViewItem<string> context) => delegate (RenderTreeBuilder __builder2)
			{
				__builder2.OpenComponent<MudStack>(4);
				__builder2.AddAttribute(5, "Row", (object) true);
				__builder2.AddAttribute(6, "Spacing", (object) 2);
				__builder2.AddAttribute(7, "ChildContent", (RenderFragment) delegate (RenderTreeBuilder __builder3)
				{
					__builder3.OpenComponent<MudIconButton>(8);
					__builder3.AddAttribute(9, "Color", (object) Color.Error);
					__builder3.AddAttribute(10, "Size", (object) Size.Small);
					__builder3.AddAttribute(11, "DropShadow", (object) false);
					__builder3.AddAttribute(12, "Icon", (object) "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z\"/>");
					__builder3.AddAttribute(13, "Variant", (object) Variant.Filled);
					__builder3.AddAttribute(14, "Title", LocalizationService.GetString<global::Velranex.Core.Models.Language.CoreLanguageModel>((System.Linq.Expressions.Expression<System.Func<global::Velranex.Core.Models.Language.CoreLanguageModel, string>>) ((global::Velranex.Core.Models.Language.CoreLanguageModel x) => x.General.Delete), Array.Empty<object>()));
					// Deleting is left to the parent through RemoveClick; this component does not
					// change any data itself.
					__builder3.AddAttribute(15, "OnClick", (object) EventCallback.Factory.Create<MouseEventArgs>((object) this, (Func<Task>) (() => RemoveClick.InvokeAsync())));
					__builder3.CloseComponent();
					__builder3.AddMarkupContent(16, "\r\n                ");
					__builder3.OpenComponent<MudText>(17);
					__builder3.AddAttribute(18, "Class", "mr-2");
					__builder3.AddAttribute(19, "Typo", (object) Typo.body1);
					__builder3.AddAttribute(20, "ChildContent", (RenderFragment) delegate (RenderTreeBuilder __builder4)
					{
						__builder4.AddContent(21, LocalizationService.GetString(queryCondition.Name));
					});
					__builder3.CloseComponent();
				});
				__builder2.CloseComponent();
			}));
			__builder.AddAttribute(22, "ChildContent", (RenderFragment) delegate (RenderTreeBuilder __builder2)
			{
				__builder2.OpenElement(23, "div");
				__builder2.AddAttribute(24, "style", "overflow-y: hidden; overflow-x: hidden;");
				__builder2.AddAttribute(25, "class", "mt-5");
				if (queryCondition.Parameters.Count > 0)
				{
					for (int i = 0; i < queryCondition.Parameters.Count; i++)
					{
						// The loop variable is copied so each child gets its own index value.
						int index = i;
						// Remote list parameters are checked first, then local list parameters.
						// Any other kind falls back to the generic parameter input.
						if (queryCondition.Parameters[index] is RemoteListConditionParameter parameter)
						{
							__builder2.OpenComponent<QueryConditionRemoteSelectComponent>(26);
							__builder2.AddAttribute(27, "ParameterIndex", (object)index);
							__builder2.AddAttribute(28, "ConditionParameter", (object)parameter);
							__builder2.AddAttribute(29, "ConditionParameterUpdated", EventCallback.Factory.Create<(int ParameterIndex, object NewValue)>(this, ConditionParameterUpdated));
							__builder2.CloseComponent();
						}
						else if (queryCondition.Parameters[index] is LocalListConditionParameter parameter2)
						{
							__builder2.OpenComponent<QueryConditionLocalSelectComponent>(30);
							__builder2.AddAttribute(31, "ParameterIndex", (object)index);
							__builder2.AddAttribute(32, "ConditionParameter", (object)parameter2);
							__builder2.AddAttribute(33, "ConditionParameterUpdated", EventCallback.Factory.Create<(int ParameterIndex, object NewValue)>(this, ConditionParameterUpdated));
							__builder2.CloseComponent();
						}
						else
						{
							__builder2.OpenComponent<QueryConditionParameterComponent>(34);
							__builder2.AddAttribute(35, "ParameterIndex", (object)index);
							__builder2.AddAttribute(36, "ConditionParameter", (object)queryCondition.Parameters[index]);
							__builder2.AddAttribute(37, "ConditionParameterUpdated", EventCallback.Factory.Create<(int ParameterIndex, object NewValue)>(this, ConditionParameterUpdated));
							__builder2.CloseComponent();
						}
					}
				}
				else
				{
					// Shown in place of inputs when the condition defines no parameters.
					__builder2.OpenComponent<MudStack>(38);
					__builder2.AddAttribute(39, "Row", (object)true);
					__builder2.AddAttribute(40, "Spacing", (object)1);
					__builder2.AddAttribute(41, "ChildContent", (RenderFragment)delegate(RenderTreeBuilder __builder3)
					{
						__builder3.OpenComponent<MudIcon>(42);
						__builder3.AddAttribute(43, "Icon", (object)"<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19.35 10.04C18.67 6.59 15.64 4 12 4c-1.48 0-2.85.43-4.01 1.17l1.46 1.46C10.21 6.23 11.08 6 12 6c3.04 0 5.5 2.46 5.5 5.5v.5H19c1.66 0 3 1.34 3 3 0 1.13-.64 2.11-1.56 2.62l1.45 1.45C23.16 18.16 24 16.68 24 15c0-2.64-2.05-4.78-4.65-4.96zM3 5.27l2.75 2.74C2.56 8.15 0 10.77 0 14c0 3.31 2.69 6 6 6h11.73l2 2L21 20.73 4.27 4 3 5.27zM7.73 10l8 8H6c-2.21 0-4-1.79-4-4s1.79-4 4-4h1.73z\"/>");
						__builder3.AddAttribute(44, "Color", (object)Color.Warning);
						__builder3.AddAttribute(45, "Size", (object)Size.Small);
						__builder3.CloseComponent();
						__builder3.AddMarkupContent(46, "\r\n                        ");
						__builder3.OpenComponent<MudText>(47);
						__builder3.AddAttribute(48, "Typo", (object)Typo.body1);
						__builder3.AddAttribute(49, "ChildContent", (RenderFragment)delegate(RenderTreeBuilder __builder4)
						{
							__builder4.AddContent(50, LocalizationService.GetString<global::Velranex.Reporting.Models.Language.ReportingLanguageModel>((System.Linq.Expressions.Expression<System.Func<global::Velranex.Reporting.Models.Language.ReportingLanguageModel, string>>)((global::Velranex.Reporting.Models.Language.ReportingLanguageModel x) => x.QueryEditor.NoParametersForCondition), Array.Empty<object>()));
						});
						__builder3.CloseComponent();
					});
					__builder2.CloseComponent();
				}
				__builder2.CloseElement();
			});
			__builder.CloseComponent();
		}
	}

	/// <summary>
	/// The index comes from the child input and is used as a position in
	/// savedConditionDto.Parameters. The two lists line up only after OnParametersSet has brought
	/// them to the same length. The new value replaces the old one, and then FilterUpdated is
	/// raised.
	/// </summary>
	private async Task ConditionParameterUpdated((int ParameterIndex, object value) changedParam)
	{
		savedConditionDto.Parameters[changedParam.ParameterIndex] = changedParam.value;

		await FilterUpdated.InvokeAsync();
	}
}
