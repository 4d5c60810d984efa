// Stand-in for the host framework Velranex.Core: plain models the reporting module uses.
using System.Globalization;
using Velranex.Core.Models.General.BaseClasses;
using Velranex.Core.Shared.General;

namespace Velranex.Core.Shared.General
{
    /// <summary>Culture name (e.g. "en") to text.</summary>
    public class LocalizedString : Dictionary<string, string>
    {
        public LocalizedString() { }
        public LocalizedString(IDictionary<string, string> values) : base(values) { }
    }

    public enum InputVariableType { Text, String, SingleChar, Boolean, Integer, NumberInt, NumberDouble, Decimal, NumberDecimal, Guid, ObjectId, DateTime, Date, Time }

    public class SelectableItem
    {
        public LocalizedString Name { get; set; } = new();
        public object? Value { get; set; }
    }
}

namespace Velranex.Core.Views.Components.Language
{
    /// <summary>A language of the language selectors (in this namespace, where its callers import it); equal by culture name.</summary>
    public class LanguageData
    {
        public CultureInfo CultureInfo { get; set; } = CultureInfo.InvariantCulture;
        public string LanguageFlagImagePath { get; set; } = "";
        public override bool Equals(object? obj) => obj is LanguageData other && other.CultureInfo.Name == CultureInfo.Name;
        public override int GetHashCode() => CultureInfo.Name.GetHashCode();
    }
}

namespace Velranex.Core.Shared.UI
{
    public enum UiOperation { Load, Save, Delete, Launch }
}

namespace Velranex.Core.Models.General
{
    public enum DateTimeType { Date, Time, DateTime }

    public class BackendResult
    {
        public bool IsSuccessful { get; set; }
    }
}

namespace Velranex.Core.Models.General.BaseClasses
{
    public class EntityBase
    {
        public int EntryId { get; set; }
    }

    public class DescribedEntity : EntityBase
    {
        public LocalizedString Name { get; set; } = new();
        public LocalizedString? Description { get; set; }
    }
}

namespace Velranex.Core.Models.General.Popup
{
    public enum DialogType { YesNo, Error, Warning, Info }
    public enum PopupDialogResult { Yes, No, Ok, Cancel }
    public enum ToastType { Success, Error, Warning, Info }

    public class PopupSettings
    {
        public string Title { get; set; } = "";
        public DialogType Type { get; set; } = DialogType.Info;
    }
}

namespace Velranex.Core.Models.UI
{
    /// <summary>Base of a module's UI settings, bound from configuration "UiSettings:{TypeName}".</summary>
    public class UiSettingsModel { }
}

namespace Velranex.Core.Models.User
{
    public class UserBaseData : EntityBase
    {
        public const string USERNAME_QUERY = "UserName";
        public string UserName { get; set; } = "";
        public string FirstName { get; set; } = "";
        public string LastName { get; set; } = "";
        public string Email { get; set; } = "";

        /// <summary>The query property for a string property of this class; null for any other name.</summary>
        public static string? GetQueryParameterForPropertyName(string propertyName) =>
            typeof(UserBaseData).GetProperty(propertyName)?.PropertyType == typeof(string) ? propertyName : null;
    }

    public class UserRole : EntityBase
    {
        public LocalizedString Name { get; set; } = new();
    }
}

namespace Velranex.Core.Models.BaseData
{
    /// <summary>The one base data type of the stand-in.</summary>
    public class Country : DescribedEntity { }
}
