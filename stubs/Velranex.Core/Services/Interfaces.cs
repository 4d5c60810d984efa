// Stand-in for the host framework Velranex.Core: the services a module injects.
using System.Globalization;
using System.Linq.Expressions;
using Velranex.Core.Models.General;
using Velranex.Core.Models.Technical.Query;
using Velranex.Core.Models.UI;
using Velranex.Core.Models.User;
using Velranex.Core.Shared.General;

namespace Velranex.Core.Interfaces.Services
{
    public interface ILocalizationService
    {
        /// <summary>Languages from configuration "Languages" (default: en).</summary>
        IEnumerable<CultureInfo> AvailableLanguages { get; }

        /// <summary>The current UI culture when it is available, else the first available language.</summary>
        CultureInfo ChoseLanguage();

        /// <summary>The text in the current language, else in any language, else "".</summary>
        string GetString(LocalizedString? value);

        string GetStringOrDefault(LocalizedString? value, string defaultValue);

        /// <summary>The text the selector reads from the registered instance of TModel, formatted with args.</summary>
        string GetString<TModel>(Expression<Func<TModel, string>> selector, params object[] args);

        string GetDateTimeAsString(DateTime value, DateTimeType type);

        string GetDateTimeAsString(DateTimeOffset value, DateTimeType type);

        string GetLanguageFlagImagePath(CultureInfo culture);
    }

    public interface IJavaScriptService
    {
        /// <summary>Lets the browser download the stream as a file.</summary>
        Task DownloadFile(Stream stream, string fileName, string contentType);
    }

    public interface IUiService
    {
        /// <summary>UI settings model types, registered by the modules.</summary>
        static IReadOnlyCollection<Type> UiModelTypes => uiModelTypes.Keys.ToList();

        private static readonly System.Collections.Concurrent.ConcurrentDictionary<Type, bool> uiModelTypes = new();

        static void AddUiModel(Type modelType) => uiModelTypes[modelType] = true;

        /// <summary>Type name to the model bound from configuration "UiSettings:{TypeName}"; a type without a section is absent.</summary>
        IReadOnlyDictionary<string, UiSettingsModel> Settings { get; }
    }

    public interface IBaseService
    {
        Task<Type?> GetBaseTypeByName(string name);

        Task<IEnumerable<object>> GetBase(Type type, QueryObject query);
    }

    public interface IUserService
    {
        Task<IEnumerable<UserBaseData>> GetUserBaseData(QueryObject query);
    }

    public interface IUserRoleService
    {
        Task<IEnumerable<UserRole>> Get(QueryObject query);
    }
}
