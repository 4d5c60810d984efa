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
    /// <summary>
    /// Renders one AND/OR group as a tree node and edits its Elements list in place; every mutation
    /// is followed by FilterUpdated so the owning editor can react.
    /// </summary>
    public class QueryOperationComponent : QueryFilterComponentbase
    {
        private OperationDto operationDto;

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
        /// Rule for deleting the whole group: only allowed while it holds no real condition.
        /// </summary>
        private bool CanBeDeleted()
        {
            return operationDto.Elements.All(e => e is NoFilterDto);
        }

        private async Task RemoveElement(int elementIndex)
        {
            // Removal shifts every later element down by one; indices captured by earlier renders
            // are only correct again after FilterUpdated causes a re-render.
            operationDto?.Elements.RemoveAt(elementIndex);
            await FilterUpdated.InvokeAsync();
        }

        private async Task AddElement()
        {
            operationDto?.Elements.Add(new NoFilterDto());
            await FilterUpdated.InvokeAsync();
        }

        /// <summary>
        /// Keys must match parameter names on the child filter components created through
        /// DynamicComponent, or rendering fails for an unknown parameter.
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
                parameters.Add("FilterUpdated", FilterUpdated);
            }
            return parameters;
        }

        /// <summary>
        /// Replaces the condition with an empty NoFilterDto rather than removing it, so the element
        /// count and the positions of the others stay unchanged.
        /// </summary>
        private async Task ResetElement(int elementIndex)
        {
            operationDto.Elements[elementIndex] = new NoFilterDto();
            await FilterUpdated.InvokeAsync();
        }

        private async Task ChangeElement(int elementIndex, QueryFilterDto changedFilter)
        {
            operationDto.Elements[elementIndex] = changedFilter;
            await FilterUpdated.InvokeAsync();
        }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // Nothing renders when QueryFilter did not resolve to an OperationDto.
            if (operationDto != null)
            {
                __builder.OpenComponent<MudTreeViewItem<string>>(0);
                __builder.AddAttribute(1, "Expanded", true);
                __builder.AddAttribute(2, "Style", "overflow-y: hidden; overflow-x: hidden");
                __builder.AddAttribute(3, "BodyContent", new RenderFragment<MudTreeViewItem<string>>(context => (RenderTreeBuilder __builder2) => {
                    __builder2.OpenComponent<MudStack>(4);
                    __builder2.AddAttribute(5, "Row", true);
                    __builder2.AddAttribute(6, "Spacing", 2);
                    __builder2.AddAttribute(7, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder3) => {
                        // The delete button for the whole group appears only when every element is
                        // a NoFilterDto, so a group holding real conditions cannot be dropped by
                        // one click. An empty Elements list also counts as deletable, since All
                        // returns true on no items.
                        if (CanBeDeleted()) {
                            __builder3.OpenComponent<MudIconButton>(8);
                            __builder3.AddAttribute(9, "Color", Color.Error);
                            __builder3.AddAttribute(10, "Size", Size.Small);
                            __builder3.AddAttribute(11, "DropShadow", false);
                            __builder3.AddAttribute(12, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z\"/>");
                            __builder3.AddAttribute(13, "Variant", Variant.Filled);
                            // The group's own delete is raised to the parent through RemoveClick;
                            // this component never removes itself from the tree.
                            __builder3.AddAttribute(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveClick.InvokeAsync()));
                            __builder3.AddAttribute(15, "Title", LocalizationService.GetString<CoreLanguageModel>(x => x.General.Delete));
                            __builder3.CloseComponent();
                        }

                        __builder3.OpenComponent<MudIconButton>(16);
                        __builder3.AddAttribute(17, "Color", Color.Tertiary);
                        __builder3.AddAttribute(18, "Size", Size.Small);
                        __builder3.AddAttribute(19, "DropShadow", false);
                        __builder3.AddAttribute(20, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>");
                        __builder3.AddAttribute(21, "Variant", Variant.Filled);
                        __builder3.AddAttribute(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddElement()));
                        __builder3.AddAttribute(23, "Title", LocalizationService.GetString<CoreLanguageModel>(x => x.General.Add));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(24, "\r\n                ");
                        __builder3.OpenComponent<MudText>(25);
                        __builder3.AddAttribute(26, "Class", "mr-2");
                        __builder3.AddAttribute(27, "Typo", Typo.body1);
                        __builder3.AddAttribute(28, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder4) => {
                            // Any operation type other than And is labelled with the OR text.
                            __builder4.AddContent(29, operationDto.OperationType == OperationType.And
                                ? LocalizationService.GetString<ReportingLanguageModel>(x => x.QueryEditor.AndOperator)
                                : LocalizationService.GetString<ReportingLanguageModel>(x => x.QueryEditor.OrOperator));
                        }));
                        __builder3.CloseComponent();
                    }));
                    __builder2.CloseComponent();
                }));
                __builder.AddAttribute(30, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder2) => {
                    __builder2.OpenElement(31, "div");
                    __builder2.AddAttribute(32, "style", "overflow-y: hidden; overflow-x: hidden;");
                    __builder2.AddAttribute(33, "class", "mt-5");
                    for (int c = 0; c < operationDto.Elements.Count; c++) {
                        // Copy of the loop counter so each click handler and child lambda keeps
                        // its own index; capturing c directly would leave every closure reading
                        // the final value (Elements.Count) and index past the end.
                        int elementIndexCopy = c;
                        __builder2.OpenComponent<MudTreeViewItem<string>>(34);
                        __builder2.AddAttribute(35, "BodyContent", new RenderFragment<MudTreeViewItem<string>>(context => (RenderTreeBuilder __builder3) => {
                            __builder3.OpenComponent<MudStack>(36);
                            __builder3.AddAttribute(37, "Row", true);
                            __builder3.AddAttribute(38, "Spacing", 2);
                            __builder3.AddAttribute(39, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder4) => {
                                // Single elements can be removed only while more than two exist,
                                // so the group never drops below two operands through this button;
                                // with exactly two, the only option is resetting each one.
                                if (operationDto.Elements.Count > 2) {
                                    __builder4.OpenComponent<MudIconButton>(40);
                                    __builder4.AddAttribute(41, "Size", Size.Small);
                                    __builder4.AddAttribute(42, "Color", Color.Error);
                                    __builder4.AddAttribute(43, "DropShadow", false);
                                    __builder4.AddAttribute(44, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z\"/>");
                                    __builder4.AddAttribute(45, "Variant", Variant.Filled);
                                    __builder4.AddAttribute(46, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveElement(elementIndexCopy)));
                                    __builder4.AddAttribute(47, "Title", LocalizationService.GetString<CoreLanguageModel>(x => x.General.Delete));
                                    __builder4.CloseComponent();
                                }

                                __builder4.OpenComponent<MudText>(48);
                                __builder4.AddAttribute(49, "Class", "mr-2");
                                __builder4.AddAttribute(50, "Typo", Typo.body1);
                                __builder4.AddAttribute(51, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder5) => {
                                    // Shows a one-based position, e.g. index 0 is labelled 1.
                                    __builder5.AddContent(52, $"{elementIndexCopy + 1}");
                                }));
                                __builder4.CloseComponent();
                            }));
                            __builder3.CloseComponent();
                        }));
                        __builder2.AddAttribute(53, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder3) => {
                            __builder3.OpenComponent<DynamicComponent>(54);
                            __builder3.AddAttribute(55, "Parameters", CreateQueryFilterComponentParameters(elementIndexCopy, operationDto.Elements[elementIndexCopy]));
                            // The child editor type is picked from the runtime type of the
                            // element, so a reset element switches to the editor for NoFilterDto
                            // on the next render.
                            __builder3.AddAttribute(56, "Type", QueryFilterHelper.GetComponentTypeForQueryFilter(operationDto.Elements[elementIndexCopy].GetType()));
                            __builder3.CloseComponent();
                        }));
                        __builder2.CloseComponent();
                    }
                    __builder2.CloseElement();
                }));
                __builder.CloseComponent();
            }
        }
    }
}
