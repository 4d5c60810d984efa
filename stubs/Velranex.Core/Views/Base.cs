// Stand-in for the host framework Velranex.Core: component base classes.
using Microsoft.AspNetCore.Components;
using Velranex.Core.Interfaces.Services;
using Velranex.Core.Models.UI;
using Velranex.Core.Shared.UI;

namespace Velranex.Core.Views.Components.Base
{
    public abstract class FendaRaComponentBase : ComponentBase, IDisposable
    {
        public virtual void Dispose() => GC.SuppressFinalize(this);
    }

    /// <summary>The same base under the name other parts of the framework use.</summary>
    public abstract class ClinSysComponentBase : FendaRaComponentBase { }

    /// <summary>A component shown only where the current UI settings select something for it.</summary>
    public abstract class UiElement : FendaRaComponentBase
    {
        [Inject]
        private IUiService UiService { get; set; } = null!;

        /// <summary>Picks this element's part of the UI settings (type name to model); null means not shown.</summary>
        public abstract Func<IReadOnlyDictionary<string, UiSettingsModel>, object> UiSettingsSelector { get; }

        protected bool RenderInCurrentScope => UiSettingsSelector(UiService.Settings) != null;

        protected Func<IReadOnlyDictionary<string, UiSettingsModel>, object> CreateUiSettingsSelector<T>(Func<T?, object?> selector) where T : UiSettingsModel =>
            settings => selector(settings.GetValueOrDefault(typeof(T).Name) as T)!;

        protected bool IsOperationAvailable<T>(Func<T, IEnumerable<UiOperation>?> operations, UiOperation operation) where T : UiSettingsModel =>
            UiService.Settings.GetValueOrDefault(typeof(T).Name) is T model && (operations(model)?.Contains(operation) ?? false);
    }
}

namespace Velranex.Core.Views.Components.EventManager
{
    public enum EventType { LanguagesChanged, ApplicationLanguagesChanged }

    /// <summary>Callbacks by owner and event type; one instance is cascaded by the layout.</summary>
    public class EventManager
    {
        private readonly Dictionary<(object Owner, EventType Type), Action> callbacks = new();

        public void RegisterEventCallback(object owner, EventType type, Action callback) => callbacks[(owner, type)] = callback;

        public void UnregisterEventCallback(object owner, EventType type) => callbacks.Remove((owner, type));

        public void Raise(EventType type)
        {
            foreach (Action callback in callbacks.Where(c => c.Key.Type == type).Select(c => c.Value).ToList())
            {
                callback();
            }
        }
    }
}
