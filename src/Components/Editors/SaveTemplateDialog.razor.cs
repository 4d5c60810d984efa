/*
 * Code-behind for a dialog that edits a template's localized name and description. On
 * initialization it seeds the selected languages from the cultures already keyed in TemplateName,
 * or from the localization service's chosen language when the name is empty. Ok closes the dialog
 * with both strings only when the name input reports valid.
 */
using System.Globalization;
using Velranex.Core.Interfaces.Services;
using Velranex.Core.Shared.General;
using Velranex.Core.Views.Components.Language;
using Velranex.Reporting.Models.Language;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Velranex.Reporting.Views.Components.Editors;

public partial class SaveTemplateDialog
{
    [Inject]
    private ILocalizationService localization { get; set; } = default!;

    private HashSet<LanguageData> selectedLanguages = new();

    [CascadingParameter]
    private MudDialogInstance MudDialog { get; set; } = default!;

    [Parameter] public LocalizedString TemplateName { get; set; } = new();

    [Parameter] public LocalizedString TemplateDescription { get; set; } = new();

    private LocalizedStringInput? queryNameInput;
    private LocalizedStringInput? queryDescriptionInput;
    private LanguageSelector? languageSelector;

    protected override void OnInitialized()
    {
        if (TemplateName.Count > 0)
        {
            // Each key of TemplateName is parsed as a culture name, so a key that is not a valid
            // culture makes the CultureInfo constructor throw.
            selectedLanguages = TemplateName.Select(x => new LanguageData()
            {
                CultureInfo = new CultureInfo(x.Key),
                LanguageFlagImagePath = localization.GetLanguageFlagImagePath(new CultureInfo(x.Key)),
            }).ToHashSet();
        }
        else
        {
            selectedLanguages = new HashSet<LanguageData>()
            {
                new LanguageData()
                {
                    CultureInfo = localization.ChoseLanguage(),
                    LanguageFlagImagePath = localization.GetLanguageFlagImagePath(localization.ChoseLanguage()),
                },
            };
        }
    }

    private void Ok()
    {
        // The reference stays null until the input has rendered; only the name is validated, never
        // the description.
        if (queryNameInput is null || !queryNameInput.IsValid())
        {
            return;
        }

        // The caller receives a (name, description) tuple as the dialog result data.
        MudDialog.Close(DialogResult.Ok((TemplateName, TemplateDescription)));
    }

    private void Cancel()
    {
        MudDialog.Cancel();
    }
}
