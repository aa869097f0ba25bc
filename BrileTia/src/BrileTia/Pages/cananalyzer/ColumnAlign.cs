using Avalonia.Media;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;
using System.Text.Json;
using static System.Net.Mime.MediaTypeNames;

namespace BrileTia.Pages.cananalyzer
{
    /// <summary>
    /// Horizontal alignment of a column; Left is the default (0).
    /// </summary>
    public enum ColumnAlign
    {
        Left,
        Center,
        Right
    }




}
