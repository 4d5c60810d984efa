using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Velranex.Reporting.Implementation.Helpers;

/// <summary>
/// The JSON settings the module and the reporting server share: filters, parameters and list
/// elements hold subclasses, so their type travels with them; enums travel by name.
/// </summary>
public static class ReportingJson
{
    public static JsonSerializerSettings Settings { get; } = new()
    {
        TypeNameHandling = TypeNameHandling.Auto,
        Converters = { new StringEnumConverter() }
    };

    public static string Serialize<T>(T value) => JsonConvert.SerializeObject(value, typeof(T), Settings);

    public static T? Deserialize<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);
}
