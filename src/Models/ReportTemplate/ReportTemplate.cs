using Velranex.Core.Shared.General;
using Velranex.Reporting.Models.Common;

namespace Velranex.Reporting.Models.ReportTemplate;

/// <summary>
/// A saved query: its target tree and the snapshot of its columns.
/// </summary>
public class ReportTemplate
{
    public int EntryId { get; set; }

    public LocalizedString? Name { get; set; }

    public LocalizedString? Description { get; set; }

    public MultiTarget Target { get; set; } = new();

    public TargetColumnList? ColumnList { get; set; }
}
