/*
 * Lists, creates, overwrites and deletes saved report templates on the server and reports outcomes
 * through optional callbacks. Update copies the server's answer onto the caller's instance in
 * place through the injected mapper.
 */
using AutoMapper;
using Velranex.Core.Models.General;
using Velranex.Reporting.Interfaces;
using Velranex.Reporting.Models.ReportTemplate;

namespace Velranex.Reporting.Implementation.Services;

public class ReportTemplateService(HttpClient http, IMapper mapper) : ReportingHttpService(http), IReportTemplateService
{
    public async Task<List<ReportTemplate>> Get() => (await Get<List<ReportTemplate>>("templates")).Value ?? [];

    public async Task<ReportTemplate> Create(ReportTemplate template, Func<BackendResult, Task>? onSuccess = null)
    {
        (bool ok, ReportTemplate? created) = await Post<ReportTemplate, ReportTemplate>("templates", template);
        // On failure the caller's own template comes back unchanged and onSuccess is not called.
        if (!ok || created == null)
        {
            return template;
        }
        await Notify(onSuccess, true);
        return created;
    }

    public async Task<bool> Update(int entryId, ReportTemplate template, ReportTemplate original, Func<BackendResult, Task>? onFailure = null, Func<BackendResult, Task>? onCompleted = null, Func<BackendResult, Task>? onSuccess = null)
    {
        (bool ok, ReportTemplate? stored) = await Send<ReportTemplate, ReportTemplate>(HttpMethod.Put, $"templates/{entryId}", template);
        if (ok && stored != null)
        {
            // Maps into the existing object, so every reference to original sees the stored state;
            // template itself stays as sent.
            mapper.Map(stored, original);
        }
        // Exactly one of onSuccess and onFailure runs, then onCompleted runs in either case.
        await Notify(ok ? onSuccess : onFailure, ok);
        await Notify(onCompleted, ok);
        return ok;
    }

    public async Task<bool> Delete(int entryId, Func<BackendResult, Task>? onSuccess = null)
    {
        (bool ok, bool deleted) = await Send<object?, bool>(HttpMethod.Delete, $"templates/{entryId}", null);
        // A success status whose body is false or empty (which deserializes to false) counts as
        // failure, and no callback runs.
        if (ok && deleted)
        {
            await Notify(onSuccess, true);
        }
        return ok && deleted;
    }
}
