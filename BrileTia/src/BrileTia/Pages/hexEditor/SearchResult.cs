/*
 * Describes one search hit by file id, offset, length and whether it belongs to the left panel.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace BrileTia.Pages.hexEditor;

public class SearchResult
{
    public string FileId { get; set; } = "";
    public int Offset { get; set; }
    public int Length { get; set; }
    public bool IsLeftPanel { get; set; }
}
