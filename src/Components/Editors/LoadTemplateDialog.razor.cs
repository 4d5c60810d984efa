using Velranex.Core.Interfaces.Services;
using Velranex.Core.Models.Language;
using Velranex.Reporting.Models.Language;
using Velranex.Reporting.Models.ReportTemplate;
using Microsoft.AspNetCore.Components;

namespace Velranex.Reporting.Views.Components.Editors;

/// <summary>
/// This class implements a dialog to load a saved query 
/// </summary>
public partial class LoadTemplateDialog : ComponentBase
{
    /// <summary>
    /// Declaration for the localization into the language model
    /// </summary>
    [Inject]
    private ILocalizationService localization { get; set; } = null!;
    
    /// <summary>
    /// Saved templates which are loaded by the <see cref="LoadScreen"/> parameter and then be parametrized into this dialog component.
    /// </summary>
    [Parameter]
    public IEnumerable<ReportTemplate> SavedTemplates { get; set; } = Array.Empty<ReportTemplate>();

    /// <summary>
    /// Declaration od the selected template which the user has chosen from the dropdown.
    /// </summary>
    private ReportTemplate? selectedTemplate = null;

    /// <summary>
    /// Declaration of the MudDialog that is required by the MudDialogService
    /// </summary>
    [CascadingParameter]
    MudBlazor.MudDialogInstance? MudDialog { get; set; }
    

    /// <summary>
    /// Sets the dialog options for the MudDialog
    /// </summary>
    protected override void OnInitialized()
    {
        // Backdrop click and Escape are disabled, so the dialog closes only through Ok or Cancel.
        var options = new MudBlazor.DialogOptions()
        {
            Position = MudBlazor.DialogPosition.Center,
            BackdropClick = false, CloseOnEscapeKey = false,
            MaxWidth = MudBlazor.MaxWidth.ExtraLarge
        };
        MudDialog?.SetOptions(options);

        // Preselecting the first template enables Ok immediately; with no templates the selection
        // stays null and Ok stays disabled.
        if (SavedTemplates.Any())
        {
            selectedTemplate = SavedTemplates.First();
        }
    }

    /// <summary>
    /// Method that is invocde when the user selects OK
    /// </summary>
    private void Ok()
    {
        MudDialog.Close(MudBlazor.DialogResult.Ok(selectedTemplate));
    }

    /// <summary>
    /// Method that is invoked, if the user selects cancel
    /// </summary>
    private void Cancel()
    {
        MudDialog.Cancel();
    }
}
