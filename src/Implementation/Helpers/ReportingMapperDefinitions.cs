using AutoMapper;
using Velranex.Reporting.Models.ReportTemplate;

namespace Velranex.Reporting.Implementation.Helpers;

/// <summary>
/// Maps of the module's services.
/// </summary>
public class ReportingMapperDefinitions : Profile
{
    public ReportingMapperDefinitions()
    {
        // ReportTemplateService.Update copies the stored template onto the caller's instance.
        CreateMap<ReportTemplate, ReportTemplate>();
    }
}
