// Stand-in for the host framework Velranex.Core: message dialogs and toasts on MudBlazor.
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Velranex.Core.Interfaces.Services;
using Velranex.Core.Models.General.Popup;
using Velranex.Core.Models.Language;

namespace Velranex.Core.Views.ViewLogic
{
    public class PopupService(IDialogService dialogService, ISnackbar snackbar, ILocalizationService localization)
    {
        /// <summary>A text of the language model TLang; YesNo gives Yes or No (No when closed), the others Ok.</summary>
        public Task<PopupDialogResult> ShowMessageDialog<TLang>(DialogType type, Expression<Func<TLang, string>> text, params object[] args)
        {
            string message = localization.GetString(text, args);
            string title = localization.GetString<CoreLanguageModel>(type switch
            {
                DialogType.YesNo => x => x.Popup.Question,
                DialogType.Error => x => x.Popup.Error,
                DialogType.Warning => x => x.Popup.Warning,
                _ => x => x.Popup.Info
            });
            return ShowMessageDialog(new PopupSettings { Title = title, Type = type }, builder => builder.AddContent(0, message));
        }

        public async Task<PopupDialogResult> ShowMessageDialog(PopupSettings settings, RenderFragment content)
        {
            DialogParameters<MessageDialog> parameters = new() { { x => x.Content, content }, { x => x.Type, settings.Type } };
            IDialogReference dialog = await dialogService.ShowAsync<MessageDialog>(settings.Title, parameters,
                new DialogOptions { CloseOnEscapeKey = true, MaxWidth = MaxWidth.Small, FullWidth = true });
            DialogResult? result = await dialog.Result;
            return result is { Canceled: false, Data: PopupDialogResult answer } ? answer
                : settings.Type == DialogType.YesNo ? PopupDialogResult.No : PopupDialogResult.Cancel;
        }

        public void ShowToast<TLang>(ToastType type, Expression<Func<TLang, string>> text, params object[] args) =>
            snackbar.Add(localization.GetString(text, args), type switch
            {
                ToastType.Success => Severity.Success,
                ToastType.Error => Severity.Error,
                ToastType.Warning => Severity.Warning,
                _ => Severity.Info
            });
    }
}
