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
}
