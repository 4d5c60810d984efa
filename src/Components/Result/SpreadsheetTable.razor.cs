using Velranex.Core.Interfaces.Services;
using Velranex.Core.Shared.General;
using Velranex.Reporting.Models.Language;
using Velranex.Reporting.Models.Reporting;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using Newtonsoft.Json.Linq;

namespace Velranex.Reporting.Views.Components.Result;

/// <summary>
/// Component to preview a Spreadsheet as a Table with paging
/// </summary>
public class SpreadsheetTable : ComponentBase
{
  /// <summary>
  /// The Spreadsheet to preview
  /// </summary>
  private Spreadsheet? data;

  /// <summary>
  /// The available page size options
  /// </summary>
  public int[] PageSizeOptions { get; } = [10, 25, 50, 100];

  /// <summary>
  /// The reference to the underlying object
  /// </summary>
  private MudTable<List<object?>>? table;

  /// <summary>
  /// Component to localize strings
  /// </summary>
  [Inject] private ILocalizationService localization { get; set; } = default!;

  /// <summary>
  /// Specifies the density of the table.
  /// </summary>
  [Parameter]
  public bool Dense { get; set; } = false;

  /// <summary>
  /// Enables the items borders
  /// </summary>
  [Parameter]
  public bool Bordered { get; set; } = false;

  /// <summary>
  /// Shows even and uneven items in different colors.
  /// </summary>
  [Parameter]
  public bool Striped { get; set; } = true;

  /// <summary>
  /// The total row count. If not set, the page number is hidden.
  /// </summary>
  /// <value>Null</value>
  [Parameter]
  public long? TotalRowCount { get; set; }

  /// <summary>
  /// The current page to show
  /// </summary>
  /// <value>0</value>
  [Parameter]
  public long CurrentPage { get; set; } = 0;

  /// <summary>
  /// The function to update the Spreadsheet
  /// </summary>
  [Parameter]
  [EditorRequired]
  public Func<int, int, Task<Spreadsheet?>> DatasetUpdater { get; set; } = default!;

  /// <summary>
  /// Update the data of the table
  /// </summary>
  public async Task Update()
  {
    // Throws if called before the first render, because the table reference is only captured once
    // the component has been rendered.
    await this.table!.ReloadServerData();
  }

  /// <summary>
  /// Build the table with its header, rows and pager
  /// </summary>
  /// <param name="builder">The render tree builder</param>
  protected override void BuildRenderTree(RenderTreeBuilder builder)
  {
    builder.OpenComponent<MudTable<List<object?>>>(0);
    builder.AddAttribute(1, "Dense", this.Dense);
    builder.AddAttribute(2, "Bordered", this.Bordered);
    builder.AddAttribute(3, "Striped", this.Striped);
    builder.AddAttribute(4, "Items", this.data?.Rows);
    // The table pulls each page through this callback, so only the rows of the requested page are
    // held in data at any time.
    builder.AddAttribute(5, "ServerData", new Func<TableState, CancellationToken, Task<TableData<List<object?>>>>(this.ServerReload));
    builder.AddAttribute(6, "HeaderContent", (RenderFragment)this.RenderHeader);
    // Sequence numbers 7 to 12 are taken by the header fragment built in RenderHeader, so the row
    // template starts at 13.
    builder.AddAttribute(13, "RowTemplate", (RenderFragment<List<object?>>)(row => rowBuilder => this.RenderRow(rowBuilder, row)));
    builder.AddAttribute(20, "PagerContent", (RenderFragment)this.RenderPager);
    // Sequence 26 follows the pager's 21 to 25; each render tree sequence number must stay
    // constant across renders for diffing.
    builder.AddComponentReferenceCapture(26, reference => this.table = (MudTable<List<object?>>)reference);
    builder.CloseComponent();
  }

  /// <summary>
  /// Render the header cells of the table
  /// </summary>
  /// <param name="builder">The render tree builder</param>
  private void RenderHeader(RenderTreeBuilder builder)
  {
    if (this.data == null)
    {
      return;
    }

    // One header cell is emitted per column, so the header order must match the cell order of
    // every row.
    foreach (SpreadsheetColumn headerCell in this.data.Header)
    {
      // Named columns are localized; unnamed columns fall back to the raw property path.
      if (headerCell.Name != null)
      {
        builder.OpenComponent<MudTh>(7);
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(cellBuilder => cellBuilder.AddContent(9, this.localization.GetString(headerCell.Name))));
        builder.CloseComponent();
      }
      else
      {
        builder.OpenComponent<MudTh>(10);
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(cellBuilder => cellBuilder.AddContent(12, headerCell.PropertyPath)));
        builder.CloseComponent();
      }
    }
  }

  /// <summary>
  /// Render the cells of a row
  /// </summary>
  /// <param name="builder">The render tree builder</param>
  /// <param name="row">The values of the row</param>
  private void RenderRow(RenderTreeBuilder builder, List<object?> row)
  {
    if (this.data == null)
    {
      return;
    }

    int columnIndex = 0;
    foreach (object? cellValue in row)
    {
      // Copied into a local so each cell's deferred fragment captures its own index rather than
      // the final counter value.
      int currentIndex = columnIndex;
      builder.OpenComponent<MudTd>(14);
      builder.AddAttribute(15, "ChildContent", (RenderFragment)(cellBuilder =>
      {
        cellBuilder.OpenComponent<MudText>(16);
        cellBuilder.AddAttribute(17, "Typo", Typo.body2);
        cellBuilder.AddAttribute(18, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(19, this.ProcessCell(cellValue, currentIndex))));
        cellBuilder.CloseComponent();
      }));
      builder.CloseComponent();
      columnIndex++;
    }
  }

  /// <summary>
  /// Render the pager of the table
  /// </summary>
  /// <param name="builder">The render tree builder</param>
  private void RenderPager(RenderTreeBuilder builder)
  {
    builder.OpenComponent<MudTablePager>(21);
    builder.AddAttribute(22, "InfoFormat", "{first_item}-{last_item} / {all_items}");
    builder.AddAttribute(23, "PageSizeOptions", this.PageSizeOptions);
    // Without a total row count the table cannot know the page count, so only the page number is
    // hidden while the pager stays.
    builder.AddAttribute(24, "HidePageNumber", !this.TotalRowCount.HasValue);
    builder.AddAttribute(25, "RowsPerPageString", this.localization.GetString<ReportingLanguageModel>(x => x.QueryEditor.RowsPerPage));
    builder.CloseComponent();
  }

  /// <summary>
  /// Parse the value of a cell.
  /// </summary>
  /// <param name="value">The value to parse</param>
  /// <param name="columnIndex">The index of the column</param>
  /// <returns>A string represnetation</returns>
  private string ProcessCell(object? value, int columnIndex)
  {
    if (value == null)
    {
      return string.Empty;
    }
    else if (value is JToken jToken)
    {
      if (jToken is JArray jArray)
      {
        // Array elements are formatted one by one with the same column, so an array of dates in a
        // column becomes, for example, "01.02.2024, 03.04.2024".
        return string.Join(", ", jArray.Select(x => this.ProcessCell(x, columnIndex)));
      }
      else if (jToken is JObject jObject && this.data?.Header[columnIndex].TypeName == nameof(LocalizedString))
      {
        LocalizedString? localizedValue = jObject.ToObject<LocalizedString>();
        // Falls back to the raw JSON text when the object does not deserialize.
        return localizedValue == null ? jObject.ToString() : this.localization.GetString(localizedValue);
      }
      else if (jToken is JObject jObjectElse)
      {
        return jObjectElse.ToString();
      }
      else if (jToken is JValue jsonValue)
      {
        // Unwraps the primitive so dates and nulls inside JSON get the same formatting as native
        // values.
        return this.ProcessCell(jsonValue.Value, columnIndex);
      }

      return jToken.ToString();
    }
    else if (value is DateTime dateTime)
    {
      // Only the date part is shown; any time of day is dropped.
      return this.localization.GetDateTimeAsString(dateTime, Core.Models.General.DateTimeType.Date);
    }
    else if (value is DateTimeOffset dateTimeOffset)
    {
      return this.localization.GetDateTimeAsString(dateTimeOffset, Core.Models.General.DateTimeType.Date);
    }
    else
    {
      return value.ToString() ?? string.Empty;
    }
  }

  /// <summary>
  /// Update the shown page
  /// </summary>
  /// <param name="state">The current page state</param>
  /// <returns>The interesting page</returns>
  private async Task<TableData<List<object?>>> ServerReload(TableState state, CancellationToken cancellationToken)
  {
    // Page index and size become an offset, for example page 2 with 25 rows per page requests rows
    // from offset 50, count 25.
    this.data = await this.DatasetUpdater(state.Page * state.PageSize, state.PageSize);
    // A null result yields an empty page. Without a total, the rows up to this page are reported,
    // plus one while the page is full, so the pager still offers the next page.
    List<List<object?>> rows = this.data?.Rows ?? [];
    return new TableData<List<object?>>() { Items = rows, TotalItems = (int?)this.TotalRowCount ?? state.Page * state.PageSize + rows.Count + (rows.Count == state.PageSize ? 1 : 0) };
  }
}
