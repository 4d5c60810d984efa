// Stand-in for the reporting server: its data model, loaded once from the embedded data.json.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Velranex.Core.Models.General.BaseClasses;
using Velranex.Reporting.Implementation.Helpers;
using Velranex.Reporting.Models.PrecompiledReportTemplate;
using Velranex.Reporting.Models.Query;
using Velranex.Reporting.Models.Query.QueryCondition;
using Velranex.Reporting.Models.Query.QueryTargetConnection;
using Velranex.Reporting.Shared;

namespace Velranex.ReportingServer;

/// <summary>Everything the server answers from: types with their entities, connections, conditions, precompiled templates.</summary>
internal class ReportingData
{
    public static ReportingData Instance { get; } = Load();

    public Dictionary<string, DataType> Types { get; set; } = new();

    public List<DataConnection> Connections { get; set; } = new();

    public List<DataCondition> Conditions { get; set; } = new();

    public List<DataPrecompiledTemplate> PrecompiledTemplates { get; set; } = new();

    private static ReportingData Load()
    {
        using Stream stream = typeof(ReportingData).Assembly.GetManifestResourceStream("data.json")!;
        using StreamReader reader = new(stream);
        return ReportingJson.Deserialize<ReportingData>(reader.ReadToEnd())!;
    }

    /// <summary>Column metadata of a type; a dynamic type's comes from the template (the first when none is given).</summary>
    public PropertyMeta? Meta(string typeName, int? templateId)
    {
        DataType? type = Types.GetValueOrDefault(typeName);
        return type?.Templates.Count > 0
            ? (type.Templates.FirstOrDefault(t => t.EntryId == templateId) ?? type.Templates[0]).Meta
            : type?.Meta;
    }

    /// <summary>Entities of a type; for a dynamic type with a template only those of that template.</summary>
    public IEnumerable<JObject> Entities(string typeName, int? templateId) =>
        (Types.GetValueOrDefault(typeName)?.Entities ?? [])
        .Where(e => templateId == null || Types[typeName].Templates.Count == 0 || (int?)e["TemplateId"] == templateId);

    /// <summary>Copy as the module's own type, dropping the server's extra fields.</summary>
    public static T As<T>(object value) => ReportingJson.Deserialize<T>(JsonConvert.SerializeObject(value, ReportingJson.Settings))!;
}

internal class DataType
{
    /// <summary>Columns of a plain type.</summary>
    public PropertyMeta? Meta { get; set; }

    /// <summary>Templates of a dynamic type, each with its own columns; entities name theirs in "TemplateId".</summary>
    public List<DataTemplate> Templates { get; set; } = new();

    public List<JObject> Entities { get; set; } = new();
}

internal class DataTemplate : DescribedEntity
{
    public PropertyMeta Meta { get; set; } = new();
}

/// <summary>A connection; a right entity joins a left entity when its RightKey value equals the left's LeftKey value.</summary>
internal class DataConnection : QueryTargetConnection
{
    public string LeftKey { get; set; } = "EntryId";

    public string RightKey { get; set; } = string.Empty;
}

/// <summary>
/// A condition testing Property. A QueryOperator parameter picks the comparison with the other parameter's value;
/// without one the comparison is Operator. Without any parameter the property is compared with Value.
/// </summary>
internal class DataCondition : QueryCondition
{
    public string Property { get; set; } = string.Empty;

    public QueryOperator Operator { get; set; } = QueryOperator.Equal;

    public object? Value { get; set; }
}

/// <summary>A precompiled report: rows of Source, filtered per parameter by Filters, output as Columns.</summary>
internal class DataPrecompiledTemplate : PrecompiledReportTemplate
{
    public string Source { get; set; } = string.Empty;

    public List<string> Columns { get; set; } = new();

    public Dictionary<string, DataFilter> Filters { get; set; } = new();
}

internal class DataFilter
{
    public string Property { get; set; } = string.Empty;

    public QueryOperator Operator { get; set; } = QueryOperator.Equal;
}
