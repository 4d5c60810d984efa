/*
 * Renders a template dropdown with save and cancel icon buttons, and keeps the user's choice
 * inside the component until save is pressed. The first selection is resolved once from
 * TemplateId. The dropdown changes only the local selection. Save reports the chosen entry's
 * EntryId through TemplateSelected, and cancel raises Canceled with no value. Display names and
 * button titles are localized at render time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velranex.Core.Interfaces.Services;
using Velranex.Core.Models.General.BaseClasses;
using Velranex.Core.Models.Language;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace Velranex.Reporting.Views.Components.Templates
{
    public class TemplateEditor : ComponentBase
    {
        /// <summary>
        /// Must hold at least one entry, because initialization falls back to the element at index
        /// 0, and indexing an empty list throws.
        /// </summary>
        [Parameter, EditorRequired]
        public List<DescribedEntity> TemplateList { get; set; }

        [Parameter]
        public EventCallback<int> TemplateSelected { get; set; }

        [Parameter]
        public EventCallback Canceled { get; set; }

        /// <summary>
        /// Read only during initialization, where it picks the entry that is selected first.
        /// </summary>
        [Parameter]
        public int? TemplateId { get; set; }

        [Inject]
        private ILocalizationService localization { get; set; }
        /// <summary>
        /// Holds the current choice: it is set on init and by the dropdown's ValueChanged, and the
        /// save button reads it.
        /// </summary>
        private DescribedEntity selectedTemplate;

        protected override void OnInitialized()
        {
            // When no entry's EntryId equals TemplateId, the first entry is chosen. For example,
            // TemplateId 9 over entries 3 and 5 selects entry 3.
            selectedTemplate = TemplateList.FirstOrDefault(t => t.EntryId == TemplateId) ?? TemplateList[0];
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are constant literals so the diff can match frames between renders,
            // and every template in the loop below reuses 6 to 11.
            builder.OpenComponent<MudSelect<DescribedEntity>>(0);
            // The closed select shows only the localized name, while the items in the open list
            // also prefix the id.
            builder.AddAttribute(1, "ToStringFunc", new Func<DescribedEntity, string>(c => localization.GetString(c.Name)));
            builder.AddAttribute(2, "Variant", Variant.Outlined);
            builder.AddAttribute(3, "Value", selectedTemplate);
            // Updates only the local field, so the parent learns nothing until save.
            builder.AddAttribute(4, "ValueChanged", EventCallback.Factory.Create<DescribedEntity>(this, value => selectedTemplate = value));
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(itemsBuilder =>
            {
                foreach (var template in TemplateList)
                {
                    itemsBuilder.OpenComponent<MudSelectItem<DescribedEntity>>(6);
                    itemsBuilder.AddAttribute(7, "Value", template);
                    itemsBuilder.AddAttribute(8, "ChildContent", (RenderFragment)(itemBuilder =>
                    {
                        // Each item reads like "3 - Monthly": the id, a separator, then the
                        // localized name.
                        itemBuilder.AddContent(9, template.EntryId);
                        itemBuilder.AddContent(10, " - ");
                        itemBuilder.AddContent(11, localization.GetString(template.Name));
                    }));
                    itemsBuilder.CloseComponent();
                }
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(12, "\r\n");

            builder.OpenComponent<MudIconButton>(13);
            builder.AddAttribute(14, "Class", "my-2");
            builder.AddAttribute(15, "Variant", Variant.Outlined);
            builder.AddAttribute(16, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17 3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V7l-4-4zm-5 16c-1.66 0-3-1.34-3-3s1.34-3 3-3 3 1.34 3 3-1.34 3-3 3zm3-10H5V5h10v4z\"/>");
            // Sends the EntryId of whatever is selected at the moment of the click.
            builder.AddAttribute(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await TemplateSelected.InvokeAsync(selectedTemplate.EntryId)));
            builder.AddAttribute(18, "Title", localization.GetString<CoreLanguageModel>(x => x.General.Save));
            builder.CloseComponent();
            builder.AddMarkupContent(19, "\r\n\r\n");

            builder.OpenComponent<MudIconButton>(20);
            builder.AddAttribute(21, "Class", "my-2");
            builder.AddAttribute(22, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.47 2 2 6.47 2 12s4.47 10 10 10 10-4.47 10-10S17.53 2 12 2zm5 13.59L15.59 17 12 13.41 8.41 17 7 15.59 10.59 12 7 8.41 8.41 7 12 10.59 15.59 7 17 8.41 13.41 12 17 15.59z\"/>");
            builder.AddAttribute(23, "Variant", Variant.Outlined);
            builder.AddAttribute(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await Canceled.InvokeAsync()));
            builder.AddAttribute(25, "Title", localization.GetString<CoreLanguageModel>(x => x.General.Cancel));
            builder.CloseComponent();
        }
    }
}
