/*
 * Renders one AND/OR group of a query filter tree and lets the user edit the group's list of child
 * elements. OnParametersSet pulls the group's OperationDto out of the inherited QueryFilter.
 * BuildRenderTree then draws two parts: a header row with the operator label and add/delete
 * buttons, and one numbered tree item per element, whose body is a DynamicComponent chosen from
 * that element's runtime type. Every edit, whether made here or reported by a child through the
 * RemoveClick, QueryFilterChanged or FilterUpdated callbacks, changes the shared Elements list in
 * place and then raises FilterUpdated. Children address their slot by the index captured when
 * their row was rendered.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Velranex.Core.Models.Language;
using Velranex.Reporting.Models.Language;
using Velranex.Reporting.Shared;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using System.Linq;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Velranex.Reporting.Views.Components.QueryFilter
{
    public class QueryOperationComponent : QueryFilterComponentbase
    {
        /// <summary>
        /// Null until OnParametersSet has run. While it is null, BuildRenderTree renders nothing,
        /// and RemoveElement and AddElement skip the list change but still raise FilterUpdated.
        /// </summary>
        private OperationDto operationDto;

        /// <summary>
        /// Raised after every change to this group's list. It is also handed down unchanged to
        /// non-empty children, so an edit anywhere below reaches the same listener.
        /// </summary>
        [Parameter] public EventCallback FilterUpdated { get; set; }

        /// <summary>
        /// The DTO is resolved on every parameter pass, so a component reused at a position whose
        /// element changed shows and edits the group now there.
        /// </summary>
        protected override void OnParametersSet()
        {
            operationDto = GetFilterAs<OperationDto>(QueryFilter);
        }

        /// <summary>
        /// True when every element is an empty slot, and also when the list is empty, since All
        /// over no items is true. For example, two NoFilterDto slots qualify, but one NoFilterDto
        /// plus any other filter does not. Only then is the group's own delete button shown.
        /// </summary>
        private bool CanBeDeleted()
        {
            return operationDto.Elements.All(e => e is NoFilterDto);
        }

        /// <summary>
        /// Removes the slot outright and shifts later elements down by one; the row labels and
        /// captured indexes are rebuilt on the next render. The UI offers this only when the group
        /// has more than two elements, so a group edited through these buttons keeps at least two.
        /// </summary>
        private async Task RemoveElement(int elementIndex)
        {
            operationDto?.Elements.RemoveAt(elementIndex);
            await FilterUpdated.InvokeAsync();
        }

        /// <summary>
        /// Appends an empty slot, which is then rendered by whatever component QueryFilterHelper
        /// maps NoFilterDto to.
        /// </summary>
        private async Task AddElement()
        {
            operationDto?.Elements.Add(new NoFilterDto());
            await FilterUpdated.InvokeAsync();
        }

        /// <summary>
        /// Builds the parameter set for one child's DynamicComponent. Each key must match a
        /// parameter that the target component declares. Both callbacks capture elementIndex, so
        /// the child always reports back to its own slot.
        /// </summary>
        private Dictionary<string, object> CreateQueryFilterComponentParameters(int elementIndex,
            QueryFilterDto queryFilter)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>
            {
                { "QueryConditions", QueryConditions },
                { "QueryFilter", queryFilter },
                { "RemoveClick", EventCallback.Factory.Create(this, () => ResetElement(elementIndex)) },
                { "QueryFilterChanged", EventCallback.Factory.Create<QueryFilterDto>(this, (f) => ChangeElement(elementIndex, f)) }
            };
            // Conditions and groups report the edits they make in place through FilterUpdated; an
            // empty slot has no such parameter.
            if (queryFilter is not NoFilterDto)
            {
                // If a name were passed that the target component lacks, Blazor would throw when
                // it assigns the parameters.
                parameters.Add("FilterUpdated", FilterUpdated);
            }
            return parameters;
        }

        /// <summary>
        /// Called when a child asks to be removed. The slot is kept but turned back into an empty
        /// one, so the element count and the other children's indexes stay the same, unlike
        /// RemoveElement, which shrinks the list.
        /// </summary>
        private async Task ResetElement(int elementIndex)
        {
            operationDto.Elements[elementIndex] = new NoFilterDto();
            await FilterUpdated.InvokeAsync();
        }

        /// <summary>
        /// Stores the filter a child reports, for example an empty slot replaced by a newly chosen
        /// filter. On the next render, the slot's component type is looked up again from the new
        /// object's type.
        /// </summary>
        private async Task ChangeElement(int elementIndex, QueryFilterDto changedFilter)
        {
            operationDto.Elements[elementIndex] = changedFilter;
            await FilterUpdated.InvokeAsync();
        }

        /// <summary>
        /// Sequence numbers identify source positions for Blazor's diffing, so they are fixed
        /// literals, and the loop reuses the same numbers on every iteration.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (operationDto != null)
            {
                builder.OpenComponent<MudTreeViewItem<string>>(0);
                builder.AddAttribute(1, "Expanded", true);
                builder.AddAttribute(2, "Style", "overflow-y: hidden; overflow-x: hidden");
                builder.AddAttribute(3, "BodyContent", new RenderFragment<MudTreeViewItem<string>>(context => (RenderTreeBuilder bodyBuilder) => {
                    bodyBuilder.OpenComponent<MudStack>(4);
                    bodyBuilder.AddAttribute(5, "Row", true);
                    bodyBuilder.AddAttribute(6, "Spacing", 2);
                    bodyBuilder.AddAttribute(7, "ChildContent", (RenderFragment)((RenderTreeBuilder stackBuilder) => {
                        // Deleting the whole group goes through the inherited RemoveClick, so the
                        // owner decides what removal means. For a group nested in another
                        // QueryOperationComponent, that is the parent's ResetElement on this slot.
                        if (CanBeDeleted()) {
                            stackBuilder.OpenComponent<MudIconButton>(8);
                            stackBuilder.AddAttribute(9, "Color", Color.Error);
                            stackBuilder.AddAttribute(10, "Size", Size.Small);
                            stackBuilder.AddAttribute(11, "DropShadow", false);
                            stackBuilder.AddAttribute(12, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z\"/>");
                            stackBuilder.AddAttribute(13, "Variant", Variant.Filled);
                            stackBuilder.AddAttribute(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveClick.InvokeAsync()));
                            stackBuilder.AddAttribute(15, "Title", LocalizationService.GetString<CoreLanguageModel>(x => x.General.Delete));
                            stackBuilder.CloseComponent();
                        }

                        stackBuilder.OpenComponent<MudIconButton>(16);
                        stackBuilder.AddAttribute(17, "Color", Color.Tertiary);
                        stackBuilder.AddAttribute(18, "Size", Size.Small);
                        stackBuilder.AddAttribute(19, "DropShadow", false);
                        stackBuilder.AddAttribute(20, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>");
                        stackBuilder.AddAttribute(21, "Variant", Variant.Filled);
                        stackBuilder.AddAttribute(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddElement()));
                        stackBuilder.AddAttribute(23, "Title", LocalizationService.GetString<CoreLanguageModel>(x => x.General.Add));
                        stackBuilder.CloseComponent();
                        stackBuilder.AddMarkupContent(24, "\r\n                ");
                        stackBuilder.OpenComponent<MudText>(25);
                        stackBuilder.AddAttribute(26, "Class", "mr-2");
                        stackBuilder.AddAttribute(27, "Typo", Typo.body1);
                        stackBuilder.AddAttribute(28, "ChildContent", (RenderFragment)((RenderTreeBuilder textBuilder) => {
                            // Any operator other than And is labelled as Or.
                            textBuilder.AddContent(29, operationDto.OperationType == OperationType.And
                                ? LocalizationService.GetString<ReportingLanguageModel>(x => x.QueryEditor.AndOperator)
                                : LocalizationService.GetString<ReportingLanguageModel>(x => x.QueryEditor.OrOperator));
                        }));
                        stackBuilder.CloseComponent();
                    }));
                    bodyBuilder.CloseComponent();
                }));
                builder.AddAttribute(30, "ChildContent", (RenderFragment)((RenderTreeBuilder childBuilder) => {
                    childBuilder.OpenElement(31, "div");
                    childBuilder.AddAttribute(32, "style", "overflow-y: hidden; overflow-x: hidden;");
                    childBuilder.AddAttribute(33, "class", "mt-5");
                    for (int c = 0; c < operationDto.Elements.Count; c++) {
                        // A for loop has one variable shared by all iterations, and these lambdas
                        // run after the loop ends. Without this copy, every row would see the
                        // final value, for example 3 for three elements, and would index past the
                        // list.
                        int elementIndexCopy = c;
                        childBuilder.OpenComponent<MudTreeViewItem<string>>(34);
                        childBuilder.AddAttribute(35, "BodyContent", new RenderFragment<MudTreeViewItem<string>>(context => (RenderTreeBuilder bodyBuilder) => {
                            bodyBuilder.OpenComponent<MudStack>(36);
                            bodyBuilder.AddAttribute(37, "Row", true);
                            bodyBuilder.AddAttribute(38, "Spacing", 2);
                            bodyBuilder.AddAttribute(39, "ChildContent", (RenderFragment)((RenderTreeBuilder stackBuilder) => {
                                // With three elements, each row gets a delete button. After one is
                                // removed the count is two, and the buttons disappear.
                                if (operationDto.Elements.Count > 2) {
                                    stackBuilder.OpenComponent<MudIconButton>(40);
                                    stackBuilder.AddAttribute(41, "Size", Size.Small);
                                    stackBuilder.AddAttribute(42, "Color", Color.Error);
                                    stackBuilder.AddAttribute(43, "DropShadow", false);
                                    stackBuilder.AddAttribute(44, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z\"/>");
                                    stackBuilder.AddAttribute(45, "Variant", Variant.Filled);
                                    stackBuilder.AddAttribute(46, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveElement(elementIndexCopy)));
                                    stackBuilder.AddAttribute(47, "Title", LocalizationService.GetString<CoreLanguageModel>(x => x.General.Delete));
                                    stackBuilder.CloseComponent();
                                }

                                stackBuilder.OpenComponent<MudText>(48);
                                stackBuilder.AddAttribute(49, "Class", "mr-2");
                                stackBuilder.AddAttribute(50, "Typo", Typo.body1);
                                stackBuilder.AddAttribute(51, "ChildContent", (RenderFragment)((RenderTreeBuilder textBuilder) => {
                                    // Rows are labelled from 1, so index 0 shows as 1.
                                    textBuilder.AddContent(52, $"{elementIndexCopy + 1}");
                                }));
                                stackBuilder.CloseComponent();
                            }));
                            bodyBuilder.CloseComponent();
                        }));
                        childBuilder.AddAttribute(53, "ChildContent", (RenderFragment)((RenderTreeBuilder contentBuilder) => {
                            contentBuilder.OpenComponent<DynamicComponent>(54);
                            contentBuilder.AddAttribute(55, "Parameters", CreateQueryFilterComponentParameters(elementIndexCopy, operationDto.Elements[elementIndexCopy]));
                            // The element's runtime type, not the declared QueryFilterDto type,
                            // picks the component, so each subclass can have its own editor.
                            contentBuilder.AddAttribute(56, "Type", QueryFilterHelper.GetComponentTypeForQueryFilter(operationDto.Elements[elementIndexCopy].GetType()));
                            contentBuilder.CloseComponent();
                        }));
                        childBuilder.CloseComponent();
                    }
                    childBuilder.CloseElement();
                }));
                builder.CloseComponent();
            }
        }
    }
}
