/*
 * Code-behind for a Blazor hex view that tracks a mouse-driven byte selection and runs two inline
 * editors, hex and ASCII, which write bytes through HexEditorService and then move to the next
 * byte. The press, hover and release handlers move selectionStart (the anchor) and selectionEnd
 * (the cursor), and the normalized range is stored in selection each time it is sent to the parent
 * through OnSelectionChanged. Each edit write raises OnByteChanged. The start-edit methods set a
 * focus flag that OnAfterRenderAsync acts on after the next render, and scrolling is done in
 * JavaScript from the byte offset.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BrileTia.Services;
using System.Globalization;

namespace BrileTia.Pages.hexEditor
{
    public partial class HexView : ComponentBase
    {
        [Inject]
        private HexEditorService HexService { get; set; }

        [Inject]
        private IJSRuntime JS { get; set; }

        [Parameter]
        public List<HexRow> Rows { get; set; } = new();

        [Parameter]
        public string FileId { get; set; }

        [Parameter]
        public HashSet<int> DifferenceOffsets { get; set; } = new();

        [Parameter]
        public (int start, int end)? ActiveDiffBatch { get; set; }

        [Parameter]
        public bool DiffBatchPulse { get; set; }

        [Parameter]
        public EventCallback<(int start, int end)?> OnSelectionChanged { get; set; }

        [Parameter]
        public EventCallback OnByteChanged { get; set; }

        /// <summary>
        /// Orders the two ends so a backward drag still gives start &lt;= end, e.g. anchor 40 and
        /// cursor 32 give (32, 40); returns null while either end is unset.
        /// </summary>
        public (int start, int end)? GetSelection()
        {
            if (!selectionStart.HasValue || !selectionEnd.HasValue)
                return null;

            var start = Math.Min(selectionStart.Value, selectionEnd.Value);
            var end = Math.Max(selectionStart.Value, selectionEnd.Value);
            return (start, end);
        }

        /// <summary>
        /// Stores the pair as given without ordering it and raises no OnSelectionChanged, so the
        /// parent is not told of this change.
        /// </summary>
        public void SetSelection(int start, int end)
        {
            selectionStart = start;
            selectionEnd = end;
            selection = (start, end);
            StateHasChanged();
        }

        public void ClearSelection()
        {
            selectionStart = null;
            selectionEnd = null;
            selection = null;
            StateHasChanged();
        }

        /// <summary>
        /// Used with 16 bytes per row in ScrollToOffset, so it has to equal the rendered row height
        /// or the scroll lands on the wrong row.
        /// </summary>
        const int ROW_HEIGHT = 22; // pixel height

        public async Task ScrollToOffset(int offset)
        {
            // Integer division gives the row, e.g. offset 100 is row 6, so scrollTop is 6 * 22 =
            // 132.
            int row = offset / 16;
            int scrollTop = row * ROW_HEIGHT;
    
            await JS.InvokeVoidAsync("scrollHexView", wrapperRef, scrollTop);
        }

        /// <summary>
        /// A null editingOffset means no hex cell is in edit mode; editValue holds the text typed
        /// into that cell's input.
        /// </summary>
        private int? editingOffset = null;
        private string editValue = "";
        private ElementReference inputRef;
        private bool shouldFocusInput = false;

        // Separate tracking for ASCII editing
        private int? editingAsciiOffset = null;
        private string asciiEditValue = "";
        private ElementReference asciiInputRef;
        private bool shouldFocusAsciiInput = false;

        /// <summary>
        /// The anchor and cursor may be in either order; selection keeps the normalized range last
        /// reported, which HandleKeyDown tests against.
        /// </summary>
        private int? selectionStart = null;
        private int? selectionEnd = null;
        private bool isDragging = false;
        private (int start, int end)? selection = null;
        private ElementReference wrapperRef;

        public bool IsSelected(int offset)
        {
            if (!selectionStart.HasValue || !selectionEnd.HasValue)
                return false;

            var start = Math.Min(selectionStart.Value, selectionEnd.Value);
            var end = Math.Max(selectionStart.Value, selectionEnd.Value);
            // Both ends count, so a range of 10..12 covers three bytes.
            return offset >= start && offset <= end;
        }

        private bool IsInActiveBatch(int offset)
        {
            // Batch highlighting shows only while the pulse flag is on.
            if (!DiffBatchPulse || !ActiveDiffBatch.HasValue)
                return false;

            return offset >= ActiveDiffBatch.Value.start && offset <= ActiveDiffBatch.Value.end;
        }

        private async Task HandleByteMouseDown(int offset, MouseEventArgs e)
        {
            // Shift-click extends from the existing anchor and reports at once; a plain press
            // starts a one-byte range and a drag, and reporting waits for mouse up.
            if (e.ShiftKey && selectionStart.HasValue)
            {
                selectionEnd = offset;
                StateHasChanged();
                await NotifySelectionChanged();
            }
            else
            {
                selectionStart = offset;
                selectionEnd = offset;
                isDragging = true;
            }
        }

        private void HandleByteMouseEnter(int offset)
        {
            // Hovering with no drag in progress leaves the selection unchanged.
            if (isDragging)
            {
                selectionEnd = offset;
            }
        }

        private async Task HandleByteMouseUp(int offset, byte currentValue)
        {
            if (isDragging)
            {
                isDragging = false;

                // Equal ends are read as a click: the range is dropped and the pressed byte opens
                // in the hex editor. The ends are compared, not the release offset, so a drag that
                // returns to its first byte also counts as a click.
                if (selectionStart == selectionEnd)
                {
                    selectionStart = null;
                    selectionEnd = null;
                    StartEdit(offset, currentValue);
                }
                else
                {
                    StateHasChanged();
                    await NotifySelectionChanged();
                }
            }
        }

        private void HandleMouseLeaveContainer()
        {
            // The partial range stays as it is, and no selection change is reported.
            if (isDragging)
            {
                isDragging = false;
                StateHasChanged();
            }
        }

        private async Task NotifySelectionChanged()
        {
            // The snapshot is refreshed first so that HandleKeyDown later tests the same range the
            // parent received.
            selection = GetSelection();
            await OnSelectionChanged.InvokeAsync(selection);
        }

        /// <summary>
        /// Unlike ClearSelection, this leaves the stored selection snapshot in place.
        /// </summary>
        public void ClearSelectionInternal()
        {
            selectionStart = null;
            selectionEnd = null;
            StateHasChanged();
        }

        public void StartEdit(int offset, byte currentValue)
        {
            editingOffset = offset;
            // X2 gives two uppercase digits, e.g. 10 becomes "0A".
            editValue = currentValue.ToString("X2");
            shouldFocusInput = true;
            StateHasChanged();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Focus has to wait until after the render that creates the input. The flag is reset
            // before the call so each request focuses once, and a failing JavaScript call is
            // ignored.
            if (shouldFocusInput)
            {
                shouldFocusInput = false;
                try
                {
                    await JS.InvokeVoidAsync("focusAndSelectHexInput");
                }
                catch { }
            }
            if (shouldFocusAsciiInput)
            {
                shouldFocusAsciiInput = false;
                try
                {
                    await JS.InvokeVoidAsync("focusAndSelectAsciiInput");
                }
                catch { }
            }
        }

        private void OnEditValueChanged()
        {
            // Keeps at most two hex digits, e.g. "a9z" becomes "A9" and "fff" becomes "FF"; a
            // second valid digit saves at once.
            var hexOnly = new string(editValue.ToUpper()
                                       .Where(c => "0123456789ABCDEF".Contains(c))
                                       .Take(2)
                                       .ToArray());
            if (hexOnly != editValue)
            {
                editValue = hexOnly;
                StateHasChanged();
            }

            if (editValue.Length == 2)
            {
                SaveEdit();
            }
        }

        public async void SaveEdit()
        {
            if (!editingOffset.HasValue) return;

            // A single digit parses too, e.g. "7" gives 0x07; an empty value fails and leaves the
            // editor open.
            if (byte.TryParse(editValue, NumberStyles.HexNumber, null, out byte newValue))
            {
                int currentOffset = editingOffset.Value;

                HexService.ChangeByte(FileId, currentOffset, newValue, true);
                await OnByteChanged.InvokeAsync();

                int nextOffset = currentOffset + 1;
                // At the last byte the editor closes instead of moving past the end of the file.
                if (nextOffset < HexService.GetFileLength(FileId))
                {
                    byte nextValue = HexService.GetByteAt(FileId, nextOffset);
                    StartEdit(nextOffset, nextValue);
                }
                else
                {
                    editingOffset = null;
                    StateHasChanged();
                }
            }
        }

        public void CancelEdit()
        {
            editingOffset = null;
            StateHasChanged();
        }

        private async Task HandleKeyDown(KeyboardEventArgs e)
        {
            // Enter can save a one-digit value early. If the saved byte lies in the last reported
            // selection, that selection is sent again so the parent can recompute from the new
            // byte.
            if (e.Key == "Enter")
            {
                // SaveEdit moves editingOffset on to the next byte, so the saved one is kept to be
                // tested against the stored selection.
                int? savedOffset = editingOffset;
                SaveEdit();

                if (selection.HasValue && savedOffset.HasValue)
                {
                    if (savedOffset >= selection.Value.start && savedOffset <= selection.Value.end)
                    {
                        await OnSelectionChanged.InvokeAsync(selection);
                    }
                }
            }
            else if (e.Key == "Escape")
            {
                CancelEdit();
            }
        }

        // Separate methods for ASCII editing
        public void StartAsciiEdit(int offset, byte currentValue)
        {
            editingAsciiOffset = offset;
            // Only printable codes 32..126 are shown as their character; any other byte opens with
            // an empty field.
            asciiEditValue = currentValue >= 32 && currentValue <= 126 ? ((char)currentValue).ToString() : "";
            shouldFocusAsciiInput = true;
            StateHasChanged();
        }

        private async void OnAsciiEditValueChanged()
        {
            // Any single character saves, so each keystroke writes one byte and moves on.
            if (asciiEditValue.Length >= 1)
            {
                await SaveAsciiEdit();
            }
        }

        private async Task SaveAsciiEdit()
        {
            if (!editingAsciiOffset.HasValue || string.IsNullOrEmpty(asciiEditValue)) return;

            int currentOffset = editingAsciiOffset.Value;
            // Casting the char keeps its low byte, e.g. 'A' gives 65.
            byte newValue = (byte)asciiEditValue[0];

            HexService.ChangeByte(FileId, currentOffset, newValue, true);
            await OnByteChanged.InvokeAsync();

            // Move to next byte
            int nextOffset = currentOffset + 1;
            // As in the hex editor, the ASCII editor closes at the file's last byte.
            if (nextOffset < HexService.GetFileLength(FileId))
            {
                byte nextValue = HexService.GetByteAt(FileId, nextOffset);
                StartAsciiEdit(nextOffset, nextValue);
            }
            else
            {
                editingAsciiOffset = null;
                StateHasChanged();
            }
        }

        private void CancelAsciiEdit()
        {
            editingAsciiOffset = null;
            StateHasChanged();
        }

        private async Task HandleAsciiKeyDown(KeyboardEventArgs e)
        {
            // Enter and Tab both save and advance; Escape closes without writing.
            if (e.Key == "Enter")
            {
                SaveAsciiEdit();
            }
            else if (e.Key == "Escape")
            {
                CancelAsciiEdit();
            }
            else if (e.Key == "Tab")
            {
                SaveAsciiEdit();
            }
        }
    }
}
