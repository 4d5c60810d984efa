// Stand-in for the host framework Velranex.Core: service implementations (in-memory data where a host has a database).
using System.Globalization;
using System.Linq.Expressions;
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;
using Velranex.Core.Interfaces.Services;
using Velranex.Core.Models.BaseData;
using Velranex.Core.Models.General;
using Velranex.Core.Models.Language;
using Velranex.Core.Models.Technical.Query;
using Velranex.Core.Models.UI;
using Velranex.Core.Models.User;
using Velranex.Core.Shared.General;

namespace Velranex.Core.Services
{
    public class LocalizationService(IConfiguration configuration) : ILocalizationService
    {
        public IEnumerable<CultureInfo> AvailableLanguages { get; } =
            (configuration.GetSection("Languages").Get<string[]>() is { Length: > 0 } names ? names : ["en"]).Select(CultureInfo.GetCultureInfo).ToList();

        public CultureInfo ChoseLanguage()
        {
            CultureInfo current = CultureInfo.CurrentUICulture;
            return AvailableLanguages.FirstOrDefault(c => c.Name == current.Name)
                ?? AvailableLanguages.FirstOrDefault(c => c.Name == current.TwoLetterISOLanguageName)
                ?? AvailableLanguages.First();
        }

        public string GetString(LocalizedString? value) => GetStringOrDefault(value, "");

        public string GetStringOrDefault(LocalizedString? value, string defaultValue)
        {
            if (value == null || value.Count == 0)
            {
                return defaultValue;
            }
            CultureInfo language = ChoseLanguage();
            return value.GetValueOrDefault(language.Name) is { Length: > 0 } text ? text
                : value.GetValueOrDefault(language.TwoLetterISOLanguageName) is { Length: > 0 } twoLetter ? twoLetter
                : value.Values.FirstOrDefault(v => !string.IsNullOrEmpty(v)) ?? defaultValue;
        }

        public string GetString<TModel>(Expression<Func<TModel, string>> selector, params object[] args)
        {
            string text = selector.Compile(preferInterpretation: true)(RegisteredLanguageModels.Get<TModel>()) ?? "";
            return args is { Length: > 0 } ? string.Format(CultureInfo.CurrentCulture, text, args) : text;
        }

        public string GetDateTimeAsString(DateTime value, DateTimeType type) => type switch
        {
            DateTimeType.Date => value.ToString("d", CultureInfo.CurrentCulture),
            DateTimeType.Time => value.ToString("t", CultureInfo.CurrentCulture),
            _ => value.ToString("g", CultureInfo.CurrentCulture)
        };

        public string GetDateTimeAsString(DateTimeOffset value, DateTimeType type) => GetDateTimeAsString(value.DateTime, type);

        public string GetLanguageFlagImagePath(CultureInfo culture) => $"_content/Velranex.Core/flags/{culture.Name}.svg";
    }

    public class JavaScriptService(IJSRuntime js) : IJavaScriptService
    {
        /// <summary>Calls velranexCore.downloadFile from wwwroot/velranex-core.js.</summary>
        public async Task DownloadFile(Stream stream, string fileName, string contentType)
        {
            using DotNetStreamReference reference = new(stream);
            await js.InvokeVoidAsync("velranexCore.downloadFile", reference, fileName, contentType);
        }
    }

    public class UiService(IConfiguration configuration) : IUiService
    {
        private IReadOnlyDictionary<string, UiSettingsModel>? settings;

        public IReadOnlyDictionary<string, UiSettingsModel> Settings => settings ??= IUiService.UiModelTypes
            .Where(t => configuration.GetSection("UiSettings").GetChildren().Any(c => c.Key == t.Name))
            .ToDictionary(t => t.Name, t => (UiSettingsModel)(configuration.GetSection("UiSettings:" + t.Name).Get(t) ?? Activator.CreateInstance(t)!));
    }

    public class BaseService : IBaseService
    {
        private static LocalizedString L(string en, string de) => new() { ["en"] = en, ["de"] = de };

        private static readonly Dictionary<Type, List<object>> data = new()
        {
            [typeof(Country)] =
            [
                new Country { EntryId = 1, Name = L("Germany", "Deutschland") },
                new Country { EntryId = 2, Name = L("Austria", "Österreich") },
                new Country { EntryId = 3, Name = L("Switzerland", "Schweiz") },
                new Country { EntryId = 4, Name = L("France", "Frankreich") },
            ]
        };

        public Task<Type?> GetBaseTypeByName(string name) =>
            Task.FromResult(data.Keys.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase) || t.FullName == name));

        public Task<IEnumerable<object>> GetBase(Type type, QueryObject query) =>
            Task.FromResult(query.Apply(data.GetValueOrDefault(type) ?? []));
    }

    public class UserService : IUserService
    {
        private static readonly List<UserBaseData> users =
        [
            new() { EntryId = 1, UserName = "demo", FirstName = "Dana", LastName = "Demo", Email = "demo@example.com" },
            new() { EntryId = 2, UserName = "jdoe", FirstName = "John", LastName = "Doe", Email = "john.doe@example.com" },
            new() { EntryId = 3, UserName = "mmuster", FirstName = "Max", LastName = "Mustermann", Email = "max.mustermann@example.com" },
        ];

        public Task<IEnumerable<UserBaseData>> GetUserBaseData(QueryObject query) => Task.FromResult(query.Apply(users));
    }

    public class UserRoleService : IUserRoleService
    {
        private static readonly List<UserRole> roles =
        [
            new() { EntryId = 1, Name = new() { ["en"] = "Administrator", ["de"] = "Administrator" } },
            new() { EntryId = 2, Name = new() { ["en"] = "Reporter", ["de"] = "Berichtersteller" } },
            new() { EntryId = 3, Name = new() { ["en"] = "Viewer", ["de"] = "Betrachter" } },
        ];

        public Task<IEnumerable<UserRole>> Get(QueryObject query) => Task.FromResult(query.Apply(roles));
    }
}
