/*
 * Renders a channel's CAN traffic as a column grid in one of two modes: a monitor view with one
 * row per identifier, or a stream view with one row per recorded frame. On initialization it
 * builds the columns and a row snapshot. After that, a 100 ms timer rebuilds the snapshot from the
 * ChannelContext and requests a re-render. The render tree draws a header and a virtualized row
 * list, and both use one CSS grid template computed from the columns visible in the current mode.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using System;
using System.Collections.Generic;
using System.Linq;
 
namespace BrileTia.Pages.cananalyzer;

/// <summary>
/// Describes one grid column: header text, position among the visible columns, fixed pixel width,
/// cell alignment, and which view modes show it.
/// </summary>
public class ColumnDefinition
{
    public string Title { get; set; }
    public int Order { get; set; }
    public int WidthPx { get; set; }
    public ColumnAlign Align { get; set; }

    /// <summary>
    /// Called once per visible cell every time a row renders, so it should stay cheap.
    /// </summary>
    public Func<CanRow, RenderFragment> Value { get; set; }

    public bool InStream { get; set; }
    public bool InMonitor { get; set; }
}
 
public class CanView : ComponentBase, IDisposable
{
    [Parameter] public ViewMode Mode { get; set; }

    [Parameter] public ChannelContext Channel { get; set; }
        
    private List<ColumnDefinition> Columns;
        
    /// <summary>
    /// Columns must exist before the first render because VisibleColumns reads them. The initial
    /// snapshot means the first render does not wait for a tick.
    /// </summary>
    protected override void OnInitialized()
    {
        Columns = BuildColumns();
        
        UpdateViewRows();

        // Elapsed runs on a thread-pool thread, not the renderer's context, which is why OnUiTick
        // goes through InvokeAsync to re-render.
        _uiTimer = new System.Timers.Timer(100); // 100ms
        _uiTimer.Elapsed += OnUiTick;
        _uiTimer.AutoReset = true;
        _uiTimer.Start();
    }
    private void OnUiTick(object sender, System.Timers.ElapsedEventArgs e)
    {
        UpdateViewRows();
        InvokeAsync(StateHasChanged);
    }
    private void UpdateViewRows()
    {
        // Assigns a new list each time instead of mutating the old one. Monitor rows put standard
        // identifiers before extended ones (false sorts first), then order by masked Id; stream
        // rows keep buffer order.
        _viewRows = Mode == ViewMode.Monitor
            ? Channel.MonitorState.Values
                .OrderBy(r => r.IsExtended).ThenBy(r => r.Id).ToList()
            : Channel.StreamBuffer
                .Select(ToRow).ToList();
    }

    /// <summary>
    /// Builds a new row per stream frame on every tick. Data is the frame's own array, and
    /// ByteChanged stays all false, so stream cells get no diff class. Bytes outside 32..126 show
    /// as non-breaking spaces.
    /// </summary>
    private CanRow ToRow(CanFrame f) => new CanRow
    {
        RawId = f.RawId,
        Dlc = f.Dlc,
        Data = f.Data,
        LastUpdate = f.Timestamp,
        DirectionRx = f.IsRx,
        Ascii = new string(
            f.Data.Take(f.Dlc)
                .Select(b => b >= 32 && b <= 126 ? (char)b : '\u00A0')
                .ToArray()
        ).PadRight(64)
    };

    private List<ColumnDefinition> BuildColumns()
    {
        return new List<ColumnDefinition>
        {
            new ColumnDefinition
            {
                Title = "TIME", Order = 0, WidthPx = 90,
                Value = r => Text(r.LastUpdate.ToString("mm:ss.fff")),
                InStream = true, InMonitor = false
            },

            new ColumnDefinition
            {
                Title = "ID", Order = 1, WidthPx = 90,
                Value = r => builder =>
                {
                    // Id 0x1A on an FD frame gives "FD 01A"; an extended 0x18DAF110 gives
                    // "18DAF110".
                    string id =
                        (r.IsCanFd ? "FD " : "")
                        + (r.IsExtended ? r.Id.ToString("X8") : r.Id.ToString("X3"));

                    builder.AddContent(0, id);
                },
                InStream = true, InMonitor = true, Align = ColumnAlign.Right
            },

            new ColumnDefinition
            {
                Title = "Rx/Tx", Order = 2, WidthPx = 55,
                Value = r => Text(r.DirectionRx ? "Rx" : "Tx"),
                InStream = true, InMonitor = false, Align = ColumnAlign.Center
            },

            new ColumnDefinition
            {
                Title = "DLC", Order = 3, WidthPx = 50,
                Value = r => Text(r.Dlc.ToString()),
                InStream = true, InMonitor = true, Align = ColumnAlign.Center
            },

            new ColumnDefinition
            {
                Title = "DATA", Order = 4, WidthPx = 230,
                Value = r => RenderDataColumn(r),
                InStream = true, InMonitor = true
            },

            new ColumnDefinition
            {
                Title = "PERIOD", Order = 5, WidthPx = 90,
                Value = r => Text(r.PeriodMs.HasValue
                    ? $"{r.PeriodMs.Value:F1} ms"
                    : "0 ms"),
                InStream = false, InMonitor = true, Align = ColumnAlign.Right
            },

            new ColumnDefinition
            {
                Title = "COUNT", Order = 6, WidthPx = 70,
                Value = r => Text(r.Count.ToString()),
                InStream = false, InMonitor = true, Align = ColumnAlign.Right
            },

            new ColumnDefinition
            {
                Title = "ASCII", Order = 7, WidthPx = 140,
                Value = r => Text(r.Ascii),
                InStream = true, InMonitor = true
            }
        };
    }

    
    /// <summary>
    /// Stream mode shows TIME, ID, Rx/Tx, DLC, DATA, ASCII; monitor mode shows ID, DLC, DATA,
    /// PERIOD, COUNT, ASCII, each sorted by Order.
    /// </summary>
    private IEnumerable<ColumnDefinition> VisibleColumns =>
        Columns.Where(c => Mode == ViewMode.Stream ? c.InStream : c.InMonitor)
               .OrderBy(c => c.Order);

    /// <summary>
    /// In monitor mode this gives "90px 50px 230px 90px 70px 140px". The header and every row use
    /// it so their cells line up.
    /// </summary>
    private string GridTemplate =>
        string.Join(" ", VisibleColumns.Select(c => $"{c.WidthPx}px"));

    private RenderFragment Text(string value) => builder => builder.AddContent(0, value);

    /// <summary>
    /// Writes the bytes as hex, eight per line, each in its own span so recently changed bytes can
    /// carry the diff class.
    /// </summary>
    private RenderFragment RenderDataColumn(CanRow row) => whole =>
    {
        int seq = 0;
        // With Dlc 12 there are two lines: i = 0 with 8 bytes, then i = 8 with Math.Min(8, 4) = 4
        // bytes.
        for (int i = 0; i < row.Dlc; i += 8)
        {
            whole.OpenElement(seq++, "div");
            whole.AddAttribute(seq++, "class", "can-data-line");

            int count = Math.Min(8, row.Dlc - i);
            for (int j = 0; j < count; j++)
            {
                int index = i + j;
                // A byte is highlighted only while its last change is under two seconds old.
                // Because the view re-renders every 100 ms, the highlight clears without any other
                // trigger.
                bool changed =
                    row.ByteChanged[index] &&
                    (DateTime.UtcNow - row.ByteChangeTime[index]).TotalSeconds < 2;

                whole.OpenElement(seq++, "span");
                whole.AddAttribute(seq++, "class", changed ? "can-byte diff" : "can-byte");
                whole.AddContent(seq++, row.Data[index].ToString("X2"));
                whole.CloseElement();

                whole.AddContent(seq++, " ");
            }

            whole.CloseElement();
        }
    };


    private string GetJustify(ColumnAlign align) => align switch
    {
        ColumnAlign.Left => "start",
        ColumnAlign.Center => "center",
        ColumnAlign.Right => "end",
        _ => "start"
    };

    /// <summary>
    /// Sequence numbers are fixed per source position, including inside loops, so Blazor's diff can
    /// match elements across renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "can-view-wrapper");

        // header
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "can-header");
        builder.AddAttribute(4, "style", "grid-template-columns:" + GridTemplate);
        foreach (var column in VisibleColumns)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "can-cell");
            builder.AddContent(7, column.Title);
            builder.CloseElement();
        }
        builder.CloseElement();

        // rows
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "can-scroll-container");
        // Only the rows in view, plus 20 more on each side, are built. ItemSize 22 is the row
        // height in pixels that Virtualize uses to size the scroll area.
        builder.OpenComponent<Virtualize<CanRow>>(11);
        builder.AddComponentParameter(12, "Items", _viewRows);
        builder.AddComponentParameter(13, "ItemSize", 22f);
        builder.AddComponentParameter(14, "OverscanCount", 20);
        builder.AddAttribute(15, "ItemContent", (RenderFragment<CanRow>)(row => rowBuilder =>
        {
            rowBuilder.OpenElement(16, "div");
            rowBuilder.AddAttribute(17, "class", "can-row");
            rowBuilder.AddAttribute(18, "style", "grid-template-columns:" + GridTemplate);
            foreach (var column in VisibleColumns)
            {
                rowBuilder.OpenElement(19, "div");
                rowBuilder.AddAttribute(20, "class", "can-cell");
                rowBuilder.AddAttribute(21, "style", "justify-self:" + GetJustify(column.Align));
                rowBuilder.AddContent(22, column.Value(row));
                rowBuilder.CloseElement();
            }
            rowBuilder.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    private System.Timers.Timer _uiTimer;
    private List<CanRow> _viewRows = new();

    /// <summary>
    /// Stopping the timer ends the ticks that would otherwise keep re-rendering a disposed
    /// component.
    /// </summary>
    public void Dispose()
    {
        _uiTimer?.Stop();
        _uiTimer?.Dispose();
    }
}
