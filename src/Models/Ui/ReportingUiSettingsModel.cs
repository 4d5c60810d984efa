using Velranex.Core.Models.UI;
using Velranex.Core.Shared.UI;

namespace Velranex.Reporting.Models.Ui;

/// <summary>
/// UI settings of the module; a page whose section is missing is not shown.
/// </summary>
public class ReportingUiSettingsModel : UiSettingsModel
{
    public ReportingUiSection? QueryEditor { get; set; }

    public ReportingUiSection? PrecompiledReport { get; set; }
}

public class ReportingUiSection
{
    public List<UiOperation> Operations { get; set; } = new();
}
