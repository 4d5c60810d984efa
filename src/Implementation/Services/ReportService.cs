/*
 * Reads the templates and column metadata of a type by GET, escaping the type name into the path,
 * and has the JavaScript service download a computed precompiled report.
 */
using Velranex.Core.Interfaces.Services;
using Velranex.Core.Models.General.BaseClasses;
using Velranex.Reporting.Interfaces;
using Velranex.Reporting.Models.Common;
using Velranex.Reporting.Models.Query;
using Velranex.Reporting.Models.Reporting;

namespace Velranex.Reporting.Implementation.Services;

public class ReportService(HttpClient http, IJavaScriptService javaScriptService) : ReportingHttpService(http), IReportService
{
    public async Task<List<DescribedEntity>?> GetTemplateList(string typeName) =>
        (await Get<List<DescribedEntity>>($"types/{Uri.EscapeDataString(typeName)}/templates")).Value;

    public async Task<PropertyMeta?> GetColumnList(MultiTarget target) =>
        (await Get<PropertyMeta>($"types/{Uri.EscapeDataString(target.TypeName)}/columns?templateId={target.TemplateId}")).Value;

    public async Task GetPrecompiledExcel(PrecompiledReport report)
    {
        (Stream? stream, string contentType, string? fileName) = await PostForFile("precompiled/excel", report);
        // A failed call gives a null stream, so nothing is downloaded and the caller gets no
        // error.
        if (stream != null)
        {
            // REPORT.xlsx is used only when the answer names no file.
            await javaScriptService.DownloadFile(stream, fileName ?? "REPORT.xlsx", contentType);
        }
    }
}
