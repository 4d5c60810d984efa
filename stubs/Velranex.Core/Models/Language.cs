// Stand-in for the host framework Velranex.Core: language models and their registry.
using System.Collections.Concurrent;

namespace Velranex.Core.Models.Language
{
    /// <summary>Texts of the framework itself (English defaults).</summary>
    public class CoreLanguageModel
    {
        public GeneralModel General { get; set; } = new();
        public DataGridModel DataGrid { get; set; } = new();
        public FilteringModel Filtering { get; set; } = new();
        public PopupModel Popup { get; set; } = new();

        public class GeneralModel
        {
            public string Ok { get; set; } = "Ok";
            public string Cancel { get; set; } = "Cancel";
            public string Save { get; set; } = "Save";
            public string Edit { get; set; } = "Edit";
            public string Delete { get; set; } = "Delete";
            public string Add { get; set; } = "Add";
            public string SelectAll { get; set; } = "Select all";
            public string ExcelExport { get; set; } = "Excel export";
            public string Yes { get; set; } = "Yes";
            public string No { get; set; } = "No";
        }

        public class DataGridModel
        {
            public string UnSelectAll { get; set; } = "Unselect all";
        }

        public class FilteringModel
        {
            public string Filter { get; set; } = "Filter";
        }

        public class PopupModel
        {
            public string Question { get; set; } = "Question";
            public string Error { get; set; } = "Error";
            public string Warning { get; set; } = "Warning";
            public string Info { get; set; } = "Information";
        }
    }

    /// <summary>One instance per language model type; the texts are read from these instances.</summary>
    public static class RegisteredLanguageModels
    {
        private static readonly ConcurrentDictionary<Type, object> models = new() { [typeof(CoreLanguageModel)] = new CoreLanguageModel() };

        public static void RegisterModel(object instance) => models[instance.GetType()] = instance;

        /// <summary>The registered instance; an unregistered type is created with its defaults and registered.</summary>
        public static object Get(Type type) => models.GetOrAdd(type, t => Activator.CreateInstance(t)!);

        public static T Get<T>() => (T)Get(typeof(T));
    }
}
