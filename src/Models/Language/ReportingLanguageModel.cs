/*
 * Default English texts of the reporting module, grouped for the menu, the query editor and the
 * precompiled-report page. Each group is created by its property initializer, so none is null
 * unless it is set so.
 */
namespace Velranex.Reporting.Models.Language;

/// <summary>
/// Texts of the module, English by default.
/// </summary>
public class ReportingLanguageModel
{
    public MenuTexts Menu { get; set; } = new();

    public QueryEditorTexts QueryEditor { get; set; } = new();

    public PrecompiledReportingTexts PrecompiledReporting { get; set; } = new();

    public class MenuTexts
    {
        public string Reporting { get; set; } = "Reporting";
        public string PrecompiledReporting { get; set; } = "Precompiled reporting";
    }

    public class QueryEditorTexts
    {
        public string AndOperator { get; set; } = "AND";
        public string OrOperator { get; set; } = "OR";
        public string CreateDatasource { get; set; } = "Add data source";
        public string RemoveDatasource { get; set; } = "Remove data source";
        public string SelectDatasource { get; set; } = "Data sources";
        public string SelectTemplate { get; set; } = "Template";
        public string SelectColumns { get; set; } = "Columns";
        /// <summary>
        /// The {0} is a composite-format placeholder; a translation must keep it, or formatting
        /// with one argument loses the value.
        /// </summary>
        public string MaxColumnCount { get; set; } = "At most {0} columns can be selected.";
        public string DatasetResult { get; set; } = "Result";
        public string DatasetRecordCount { get; set; } = "Records";
        public string RowsPerPage { get; set; } = "Rows per page";
        public string RunQuery { get; set; } = "Run query";
        public string LoadQuery { get; set; } = "Load query";
        public string SaveQuery { get; set; } = "Save query";
        public string SaveAsQuery { get; set; } = "Save query as";
        public string NewQuery { get; set; } = "New query";
        public string DeleteQuery { get; set; } = "Delete query";
        public string SelectQuery { get; set; } = "Select a saved query";
        public string NoSavedTemplate { get; set; } = "No saved query";
        public string NewQueryConfirmation { get; set; } = "Discard the current query and start a new one?";
        /// <summary>
        /// The escaped quotes enclose the {0} placeholder, so this text is also a format string.
        /// </summary>
        public string DeleteQueryConfirmation { get; set; } = "Delete the query \"{0}\"?";
        public string SaveSucess { get; set; } = "Saved.";
        public string QueryName { get; set; } = "Name";
        public string QueryDescription { get; set; } = "Description";
        public string InvalidQuery { get; set; } = "Invalid query";
        /// <summary>
        /// Ends with a colon, so it reads as the lead-in to a list shown after it.
        /// </summary>
        public string QueryRequiredOutputTypeAndColumns { get; set; } = "The query must output these data sources with at least one of their columns:";
        public string NoConditionForDataSet { get; set; } = "No condition exists for this data source.";
        public string NoParametersForCondition { get; set; } = "This condition has no parameters.";
    }

    public class PrecompiledReportingTexts
    {
        public string TemplateSelect { get; set; } = "Select a report";
        public string Template { get; set; } = "Report";
        public string ParametersAdd { get; set; } = "Parameters";
    }
}
