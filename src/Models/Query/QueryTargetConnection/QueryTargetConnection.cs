using Velranex.Core.Shared.General;

namespace Velranex.Reporting.Models.Query.QueryTargetConnection;

/// <summary>
/// A join from a left side type to a right side type.
/// </summary>
public class QueryTargetConnection
{
    public int EntryId { get; set; }

    public string LeftSideTypeName { get; set; } = string.Empty;

    public string RightSideTypeName { get; set; } = string.Empty;

    public LocalizedString LeftSideDisplayName { get; set; } = new();

    public LocalizedString RightSideDisplayName { get; set; } = new();

    public bool LeftSideDynamic { get; set; }

    public bool RightSideDynamic { get; set; }
}
