/*
 * Hosts the query editor page at /reporting for authorized users and offers an Excel export of the
 * current query. The editor pushes each changed query into a page field. That field, together with
 * the Launch permission from the query editor UI settings, decides whether the export button is
 * rendered. Clicking the button asks the query service for a file stream and hands it to the
 * JavaScript service for download.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Velranex.Core.Interfaces.Services;
using Velranex.Reporting.Interfaces;
using Velranex.Reporting.Views.Components.Editors;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Velranex.Core.Views.Components.Base;
using System.Collections.Generic;
using Velranex.Reporting.Models.Reporting;
using Velranex.Reporting.Models.Ui;
using Velranex.Core.Shared.UI;
using Velranex.Core.Views.Layouts;
using Velranex.Core.Views.Components.General;
using Velranex.Reporting.Models.Language;
using Velranex.Core.Models.UI;
using Microsoft.AspNetCore.Authorization;
using MudBlazor;

namespace Velranex.Reporting.Views.Pages;

[Route("/reporting")]
[Authorize]
[Layout(typeof(AuthorizedLayout))]
public class ReportingPage : UiElement
{
    #region injections

    [Inject]
    private IJavaScriptService jsService { get; set; }

    [Inject]
    private IAdvancedQueryService queryService { get; set; }

    [Inject]
    private ILocalizationService localization { get; set; }

    [Inject]
    private NavigationManager navigationManager { get; set; }


    #endregion

    // PUBLIC

    #region ui
    public override Func<IReadOnlyDictionary<string, UiSettingsModel>, object> UiSettingsSelector => CreateUiSettingsSelector<ReportingUiSettingsModel>(x => x?.QueryEditor);

    #endregion

    // PRIVATE

    #region fields

    private SpreadsheetQuery userFilter;
    /// <summary>
    /// Filled by the reference capture once the editor has rendered, and null until then.
    /// </summary>
    private SpreadSheetQueryEditor queryEditor;

    #endregion

    #region react

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When RenderInCurrentScope is false, nothing is rendered and the user is sent to ./index
        // instead.
        if (RenderInCurrentScope)
        {
            builder.OpenComponent<ContentHeader>(0);
            builder.AddAttribute(1, "Class", "mb-2");
            builder.AddAttribute(2, "HeaderText", localization.GetString<ReportingLanguageModel>(x => x.Menu.Reporting));
            builder.CloseComponent();
            builder.OpenComponent<MudPaper>(3);
            builder.AddAttribute(4, "Class", "pa-2");
            builder.AddAttribute(5, "Elevation", 0);
            builder.AddAttribute(6, "ChildContent", (RenderFragment)BuildPaperContent);
            builder.CloseComponent();
        }
        else
        {
            navigationManager.NavigateTo("./index");
        }
    }

    private void BuildPaperContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SpreadSheetQueryEditor>(7);
        // The callback is bound to this page, so Blazor re-renders the page after each change,
        // which is what makes the export button appear once the first query arrives.
        builder.AddAttribute(8, "QueryChanged", EventCallback.Factory.Create<SpreadsheetQuery>(this, q => userFilter = q));
        builder.AddAttribute(16, "Header", localization.GetString<ReportingLanguageModel>(x => x.Menu.Reporting));
        builder.AddComponentReferenceCapture(9, value => queryEditor = (SpreadSheetQueryEditor)value);
        builder.CloseComponent();
        // Both conditions must hold: without a query there is nothing to export, and the ?. lets a
        // missing QueryEditor settings entry pass null operations to the check.
        if (IsOperationAvailable<ReportingUiSettingsModel>(x => x.QueryEditor?.Operations, UiOperation.Launch) && userFilter != null)
        {
            builder.OpenComponent<MudIconButton>(10);
            builder.AddAttribute(11, "Icon", "<path d=\"M13.92 2.4h-7.68c-1.060 0-1.92 0.86-1.92 1.92v0 15.36c0 1.060 0.86 1.92 1.92 1.92v0h11.52c1.060 0 1.92-0.86 1.92-1.92v0-11.52l-5.76-5.76zM15.648 19.68h-1.728l-1.92-3.264-1.92 3.264h-1.728l2.784-4.32-2.784-4.32h1.728l1.92 3.264 1.92-3.264h1.728l-2.784 4.32 2.784 4.32zM12.96 9.12v-5.28l5.28 5.28h-5.28z\"/>");
            builder.AddAttribute(12, "Class", "ma-2");
            builder.AddAttribute(13, "Variant", Variant.Outlined);
            builder.AddAttribute(14, "Size", Size.Medium);
            // The lambda returns ExcelExport's task, so the callback awaits the export before the
            // page re-renders.
            builder.AddAttribute(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExcelExport()));
            builder.CloseComponent();
        }
    }

    #endregion

    #region methods

    /// <summary>
    /// Reached only from the export button, which is rendered only while userFilter is non-null.
    /// </summary>
    private async Task ExcelExport()
    {
        (Stream stream, string contentType, string fileName) = await queryService.ExportToExcel(userFilter);
        // With a null stream, no download is started.
        if (stream != null)
        {
            // A null file name falls back to "EXCEL_REPORT".
            await jsService.DownloadFile(stream, fileName ?? "EXCEL_REPORT", contentType);
        }
    }

    #endregion
}
