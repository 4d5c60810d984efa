// Stand-in for the host framework Velranex.Core: module registration and menu elements.
using Microsoft.Extensions.DependencyInjection;
using Velranex.Core.Interfaces.Services;
using Velranex.Core.Models.Language;
using Velranex.Core.Models.UI;
using Velranex.Core.Services;
using Velranex.Core.Views.ViewLogic;

namespace Velranex.Core.Views.Helpers
{
    public class VelranexModuleDescriptor
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public int MajorVersion { get; set; }
        public int MinorVersion { get; set; }
        public int PatchVersion { get; set; }
        public List<Type> LanguageModelTypes { get; set; } = new();
        public Type? UiSettingsModelType { get; set; }
    }

    public static class VelranexServiceCollectionExtensions
    {
        public static IServiceCollection AddVelranexModule(this IServiceCollection services, VelranexModuleDescriptor descriptor) =>
            services.AddSingleton(descriptor);

        /// <summary>The framework's own services (the host also calls AddMudServices).</summary>
        public static IServiceCollection AddVelranexCore(this IServiceCollection services)
        {
            RegisteredLanguageModels.RegisterModel(new CoreLanguageModel());
            return services
                .AddScoped<ILocalizationService, LocalizationService>()
                .AddScoped<IJavaScriptService, JavaScriptService>()
                .AddScoped<IUiService, UiService>()
                .AddScoped<IBaseService, BaseService>()
                .AddScoped<IUserService, UserService>()
                .AddScoped<IUserRoleService, UserRoleService>()
                .AddScoped<PopupService>();
        }
    }
}

namespace Velranex.Core.Views.Helpers.Menu
{
    public abstract class MenuElement
    {
        /// <summary>SVG markup of the icon.</summary>
        public string Icon { get; set; } = "";
        public int OrderNumber { get; set; }

        /// <summary>The name, read from the registered language model.</summary>
        public abstract string GetName();

        public virtual bool IsVisible(IReadOnlyDictionary<string, UiSettingsModel> settings) => true;
    }

    public abstract class MenuGroup : MenuElement
    {
        public string Identifier { get; set; } = "";
    }

    public class MenuGroup<TLang> : MenuGroup
    {
        public Func<TLang, string> NameSelector { get; set; } = _ => "";
        public override string GetName() => NameSelector(RegisteredLanguageModels.Get<TLang>());
    }

    public abstract class MenuItem : MenuElement
    {
        public string GroupId { get; set; } = "";
        public string Href { get; set; } = "";
    }

    public class MenuItem<TUi, TLang> : MenuItem where TUi : UiSettingsModel
    {
        public Func<TLang, string> NameSelector { get; set; } = _ => "";
        /// <summary>Picks the item's part of its UI settings model; null (or no model) hides the item.</summary>
        public Func<TUi, object?> UiSettingsSelector { get; set; } = _ => null;
        public override string GetName() => NameSelector(RegisteredLanguageModels.Get<TLang>());
        public override bool IsVisible(IReadOnlyDictionary<string, UiSettingsModel> settings) =>
            settings.GetValueOrDefault(typeof(TUi).Name) is TUi model && UiSettingsSelector(model) != null;
    }
}
