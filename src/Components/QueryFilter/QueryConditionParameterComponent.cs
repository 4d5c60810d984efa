/*
 * Renders one condition parameter as a label beside an editor chosen by its value type: an
 * operator select, a date picker, a time picker or a generic input. OnParametersSet copies the
 * parameter's stored value into a typed local field, seeding a default when it is empty, and
 * BuildRenderTree binds the editor to that field. Each change handler writes the new value back
 * onto the shared ConditionParameter object and then raises ConditionParameterUpdated with
 * ParameterIndex, so the parent receives both the changed instance and an index-tagged
 * notification. Date and time edits are held locally and reported only when the picker closes.
 */
using AutoMapper;
using Velranex.Core.Interfaces.Services;
using Velranex.Core.Models.Language;
using Velranex.Core.Views.Components.General;
using Velranex.Core.Views.Components.General.EnumSelect;
using Velranex.Reporting.Models.Query.QueryCondition;
using Velranex.Reporting.Shared;
using Velranex.Reporting.Views.Components.QueryFilter;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace Velranex.Reporting.Views.Components.QueryFilter
{
    public class QueryConditionParameterComponent : ComponentBase
    {
        /// <summary>
        /// Editor-side copies of the value; OnParametersSet assigns the field that matches the
        /// value type before the first render, so these initial values are never shown.
        /// </summary>
        private DateTime? dateValue = DateTime.Now;
        private TimeSpan? timeValue = new TimeSpan(0, 0, 0);
        private QueryOperator queryOperator;
        private object parameterValue;

        /// <summary>
        /// Used only to translate the parameter name for the label.
        /// </summary>
        [Inject]
        private ILocalizationService localization { get; set; }
        [Parameter] public ConditionParameter ConditionParameter { get; set; }

        /// <summary>
        /// Position of this parameter in its condition; it is sent back with every update so the
        /// parent can tell which slot changed.
        /// </summary>
        [Parameter] public int ParameterIndex { get; set; }
        /// <summary>
        /// Raised after each edit with the index and new value; by then the value is already stored
        /// on ConditionParameter.
        /// </summary>
        [Parameter] public EventCallback<(int index, object value)> ConditionParameterUpdated { get; set; }

        /// <summary>
        /// Ensures ConditionParameter.Value is never left null: each branch either reads the
        /// existing value into the local editor field or seeds a default and stores it back, so the
        /// parent sees a value even if the user never edits. Runs on every parameter pass, so a
        /// component reused for another parameter shows that parameter's value.
        /// </summary>
        protected override void OnParametersSet()
        {
            switch (ConditionParameter.ValueType)
            {
                case ParameterValueType.QueryOperator:
                    // Enum.TryParse on ToString reads both a stored name and an enum value written
                    // by OperatorSelectedValueChanged, since an enum's ToString yields its name;
                    // anything unparsable falls back to Equal, which is stored back as its name
                    // string.
                    if (ConditionParameter.Value == null || !Enum.TryParse(ConditionParameter.Value.ToString(), out queryOperator))
                    {
                        queryOperator = QueryOperator.Equal;
                        ConditionParameter.Value = queryOperator.ToString();
                    }

                    break;
                case ParameterValueType.QueryDateTime:
                    // The seed is stored as a DateTime, while DateChanged later stores a
                    // DateTimeOffset; the else branch reads both forms.
                    if (ConditionParameter.Value == null)
                    {
                        dateValue = DateTime.Now;
                        ConditionParameter.Value = dateValue;
                    }
                    else
                        // A date picked earlier is stored as a DateTimeOffset, which Convert cannot read.
                        dateValue = ConditionParameter.Value is DateTimeOffset pickedDate ? pickedDate.DateTime : Convert.ToDateTime(ConditionParameter.Value);

                    break;
                case ParameterValueType.QueryTime:
                    if (ConditionParameter.Value == null)
                    {
                        // Unlike the zero initialiser on the field, an empty time starts at the
                        // current time of day.
                        timeValue = DateTime.Now.TimeOfDay;
                        ConditionParameter.Value = timeValue;
                    }
                    else
                        // The seed is a TimeSpan and a picked time a DateTimeOffset; Convert reads neither.
                        timeValue = ConditionParameter.Value switch
                        {
                            TimeSpan time => time,
                            DateTimeOffset pickedTime => pickedTime.TimeOfDay,
                            _ => Convert.ToDateTime(ConditionParameter.Value).TimeOfDay
                        };

                    break;
                default:
                    if (ConditionParameter.Value == null)
                    {
                        // GetInitialValue picks the default for this parameter; it is stored back
                        // so the parent sees it without any edit.
                        parameterValue = QueryFilterHelper.GetInitialValue(ConditionParameter);
                        ConditionParameter.Value = parameterValue;
                    }
                    else
                        parameterValue = ConditionParameter.Value;

                    break;
            }
        }

        /// <summary>
        /// The select's callback passes a QueryOperator, which converts to a nullable that has a
        /// value; only a null argument skips the update. The enum itself, not its name, is stored
        /// here, and OnParametersSet reads either form back.
        /// </summary>
        private async Task OperatorSelectedValueChanged(QueryOperator? selectedOperator)
        {
            if (selectedOperator.HasValue)
            {
                queryOperator = selectedOperator.Value;
                ConditionParameter.Value = selectedOperator.Value;
                await ConditionParameterUpdated.InvokeAsync((ParameterIndex, ConditionParameter.Value));
            }
        }

        /// <summary>
        /// Handles the generic input: the object from DynamicInput is stored unchanged, with no
        /// conversion to the parameter's type.
        /// </summary>
        private async Task ParameterValueChanged(object newValue)
        {
            parameterValue = newValue;
            ConditionParameter.Value = newValue;

            await ConditionParameterUpdated.InvokeAsync((ParameterIndex, ConditionParameter.Value));
        }

        private async Task DateChanged()
        {
            // Wraps the picked date with the local offset on that date, so a date across a
            // daylight-saving change keeps its own offset. A cleared picker stores default, which
            // boxes as null.
            ConditionParameter.Value = dateValue.HasValue ? new DateTimeOffset(dateValue.Value, TimeZoneInfo.Local.GetUtcOffset(dateValue.Value)) : default;

            await ConditionParameterUpdated.InvokeAsync((ParameterIndex, ConditionParameter.Value));
        }

        /// <summary>
        /// Runs when the picker closes; the intermediate TimeValueChanged only updates the local
        /// field, so nothing is reported until then. The time is stored on today's date with its
        /// local offset, since on the first day of year one a zone east of UTC has no valid instant.
        /// </summary>
        private async Task TimeChanged()
        {
            // DateTime.Today has local kind, so the constructor applies the local offset for
            // today; a picked 14:30 becomes today at 14:30 with that offset.
            ConditionParameter.Value = timeValue.HasValue
                ? new DateTimeOffset(DateTime.Today.Add(timeValue.Value))
                : default;

            await ConditionParameterUpdated.InvokeAsync((ParameterIndex, ConditionParameter.Value));
        }

        /// <summary>
        /// Sequence numbers are fixed per source position so Blazor's diff can match frames between
        /// renders; each editor branch has its own range of numbers, so switching value type
        /// replaces the editor instead of patching it.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudGrid>(0);
            builder.AddAttribute(1, "Justify", Justify.Center);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(gridBuilder =>
            {
                gridBuilder.OpenComponent<MudItem>(3);
                // xs and sm at 12 give label and editor a full row each on narrow screens; md at 6
                // places them side by side from the medium breakpoint up.
                gridBuilder.AddAttribute(4, "xs", 12);
                gridBuilder.AddAttribute(5, "sm", 12);
                gridBuilder.AddAttribute(6, "md", 6);
                gridBuilder.AddAttribute(7, "ChildContent", (RenderFragment)(labelItemBuilder =>
                {
                    labelItemBuilder.OpenComponent<MudText>(8);
                    // Right alignment keeps the label against the editor when the two sit side by
                    // side.
                    labelItemBuilder.AddAttribute(9, "Align", Align.End);
                    labelItemBuilder.AddAttribute(10, "Typo", Typo.body1);
                    labelItemBuilder.AddAttribute(11, "GutterBottom", true);
                    labelItemBuilder.AddAttribute(12, "ChildContent", (RenderFragment)(textBuilder =>
                    {
                        // The parameter name serves as the localization key, and a colon follows
                        // the translated text.
                        textBuilder.AddContent(13, localization.GetString(ConditionParameter.Name));
                        textBuilder.AddMarkupContent(14, " :");
                    }));
                    labelItemBuilder.CloseComponent();
                }));
                gridBuilder.CloseComponent();

                gridBuilder.OpenComponent<MudItem>(16);
                gridBuilder.AddAttribute(17, "xs", 12);
                gridBuilder.AddAttribute(18, "sm", 12);
                gridBuilder.AddAttribute(19, "md", 6);
                gridBuilder.AddAttribute(20, "ChildContent", (RenderFragment)(inputItemBuilder =>
                {
                    switch (ConditionParameter.ValueType)
                    {
                        case ParameterValueType.QueryOperator:
                            inputItemBuilder.OpenComponent<EnumSelect<QueryOperator, CoreLanguageModel>>(21);
                            // Bound to the local queryOperator rather than
                            // ConditionParameter.Value, so the select shows the parsed enum even
                            // when the stored value is a string.
                            inputItemBuilder.AddAttribute(22, "SelectedValue", queryOperator);
                            inputItemBuilder.AddAttribute(23, "SelectedValueChanged",
                                EventCallback.Factory.Create<QueryOperator>(this, selected => OperatorSelectedValueChanged(selected)));
                            inputItemBuilder.AddAttribute(24, "Variant", Variant.Outlined);
                            inputItemBuilder.AddAttribute(25, "MultiSelection", false);
                            inputItemBuilder.CloseComponent();
                            break;
                        case ParameterValueType.QueryDateTime:
                            inputItemBuilder.OpenComponent<VelranexDateTimePicker>(26);
                            inputItemBuilder.AddAttribute(27, "ControlType", VelranexDateTimePicker.VelranexDateTimeType.Date);
                            inputItemBuilder.AddAttribute(28, "Required", true);
                            // The work is split between two callbacks: DateValueChanged only
                            // tracks the picker's value locally, and PickerClosed runs DateChanged
                            // to store and report it once.
                            inputItemBuilder.AddAttribute(29, "PickerClosed", EventCallback.Factory.Create(this, DateChanged));
                            inputItemBuilder.AddAttribute(30, "DateValue", dateValue);
                            inputItemBuilder.AddAttribute(31, "DateValueChanged",
                                EventCallback.Factory.Create<DateTime?>(this, value => { dateValue = value; }));
                            inputItemBuilder.CloseComponent();
                            break;
                        case ParameterValueType.QueryTime:
                            inputItemBuilder.OpenComponent<VelranexDateTimePicker>(32);
                            inputItemBuilder.AddAttribute(33, "ControlType", VelranexDateTimePicker.VelranexDateTimeType.Time);
                            inputItemBuilder.AddAttribute(34, "Required", true);
                            inputItemBuilder.AddAttribute(35, "PickerClosed", EventCallback.Factory.Create(this, TimeChanged));
                            inputItemBuilder.AddAttribute(36, "TimeValue", timeValue);
                            inputItemBuilder.AddAttribute(37, "TimeValueChanged",
                                EventCallback.Factory.Create<TimeSpan?>(this, value => { timeValue = value; }));
                            inputItemBuilder.CloseComponent();
                            break;
                        default:
                            inputItemBuilder.OpenComponent<Velranex.Core.Views.Components.General.DynamicInput.DynamicInput>(38);
                            inputItemBuilder.AddAttribute(39, "Variant", Variant.Outlined);
                            // The generic input's type comes from the parameter, so it must agree
                            // with the initial value chosen in OnParametersSet.
                            inputItemBuilder.AddAttribute(40, "InputType", QueryFilterHelper.GetQueryParameterType(ConditionParameter));
                            inputItemBuilder.AddAttribute(41, "Value", parameterValue);
                            inputItemBuilder.AddAttribute(42, "ValueChanged",
                                EventCallback.Factory.Create<object>(this, ParameterValueChanged));
                            inputItemBuilder.CloseComponent();
                            break;
                    }
                }));
                gridBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
