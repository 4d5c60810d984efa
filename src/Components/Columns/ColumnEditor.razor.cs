/*
 * A Blazor component that keeps a registry of ColumnSelector instances keyed by Target and passes
 * refresh and language-change notifications on to them. Register and unregister calls fill the
 * dictionary, and RefreshColumnSelector and the two language handlers look selectors up in it. On
 * initialization it selects every available language and subscribes to application language
 * changes on the cascaded EventManager; Dispose removes that subscription. When RootTarget is
 * replaced, the selector stored under the old root is re-keyed under the new one.
 */
namespace Velranex.Reporting.Views.Components.Columns
{
    using System.Globalization;

    using Velranex.Core.Interfaces.Services;
    using Velranex.Core.Views.Components.Language;
    using Velranex.Core.Views.Components.Base;
    using Velranex.Core.Views.Components.EventManager;
    using Velranex.Reporting.Models.Common;
    using Velranex.Reporting.Models.Language;
    using Velranex.Reporting.Views.Helpers;

    using Microsoft.AspNetCore.Components;

    using MudBlazor;

    public partial class ColumnEditor : ClinSysComponentBase
    {
        /// <summary>
        /// Holds at most one selector per Target; later registrations for a key already present are
        /// ignored.
        /// </summary>
        private readonly Dictionary<Target, ColumnSelector> registeredTargetColumnSelectors = new();
        /// <summary>
        /// Root seen on the last parameter pass, compared with the incoming RootTarget to detect a
        /// replacement.
        /// </summary>
        private Target? previousRootTarget;

        private LanguageSelector? languageSelector;

        [Inject]
        public ILocalizationService LocalizationService { get; set; } = null!;

        [Parameter, EditorRequired]
        public MultiTarget RootTarget { get; set; } = new();

        [CascadingParameter]
        private EventManager EventManager { get; set; } = null!;

        [Parameter]
        public EventCallback SelectedColumnsChanged { get; set; }

        public override void Dispose()
        {
            this.EventManager.UnregisterEventCallback(this, EventType.ApplicationLanguagesChanged);
            this.registeredTargetColumnSelectors.Clear();
        }

        protected override void OnParametersSet()
        {
            // As the ColumnSelector already showed up before the ColumnEditor is rendered again, we need to re-add the child of the root with the new root to the dictionary, as its values may have already been updated.
            if (this.previousRootTarget is not null && this.previousRootTarget != this.RootTarget)
            {
                // The dictionary indexer throws KeyNotFoundException if no selector was ever
                // registered under the previous root.
                ColumnSelector rootChild = this.registeredTargetColumnSelectors[this.previousRootTarget];
                // Clearing drops every other registration, so only the root's selector survives a
                // root change.
                this.registeredTargetColumnSelectors.Clear();
                this.registeredTargetColumnSelectors.Add(this.RootTarget, rootChild);
                this.previousRootTarget = this.RootTarget;
            }
        }

        protected override void OnInitialized()
        {
            // Recording the initial root makes the first OnParametersSet see no change and skip
            // the re-keying.
            this.previousRootTarget = this.RootTarget;

            // Every available language starts selected, each paired with its flag image path.
            this.SelectedLanguages = this.LocalizationService.AvailableLanguages.Select(x => new LanguageData
            {
                CultureInfo = x,
                LanguageFlagImagePath = this.LocalizationService.GetLanguageFlagImagePath(x)
            }).ToHashSet();

            this.EventManager.RegisterEventCallback(this, EventType.ApplicationLanguagesChanged, this.OnLanguagesChanged);
        }

        private HashSet<LanguageData> SelectedLanguages { get; set; } = new();

        internal async Task RefreshColumnSelector(Target target)
        {
            if (this.registeredTargetColumnSelectors.ContainsKey(target))
            {
                // Targets without a registered selector are silently skipped.
                await this.registeredTargetColumnSelectors[target].Refresh();
            }
        }

        internal void RegisterTargetColumnSelector(Target target, ColumnSelector targetColumnSelector)
        {
            if (!this.registeredTargetColumnSelectors.ContainsKey(target))
            {
                // Duplicate registration keeps the first selector instead of throwing.
                this.registeredTargetColumnSelectors.Add(target, targetColumnSelector);
            }
        }

        internal void UnRegisterTargetColumnSelector(Target target)
        {
            if (this.registeredTargetColumnSelectors.ContainsKey(target))
            {
                this.registeredTargetColumnSelectors.Remove(target);
            }
        }

        private void OnSelectedLanguagesChanged(HashSet<LanguageData> selectedLanguages)
        {
            this.SelectedLanguages = selectedLanguages;

            // Now reload all child ColumnSelectors
            foreach (KeyValuePair<Target, ColumnSelector> child in this.registeredTargetColumnSelectors)
            {
                // The new set is stored before any selector is notified.
                child.Value.LanguagesChanged();
            }
        }

        private void OnLanguagesChanged()
        {
            // React to general language changes:
            // - New items
            // - Deleted items
            // - Edited items
            foreach (KeyValuePair<Target, ColumnSelector> child in this.registeredTargetColumnSelectors)
            {
                // Same fan-out as above, but triggered by the EventManager subscription made in
                // OnInitialized.
                child.Value.LanguagesChanged();
            }
        }
    }
}
