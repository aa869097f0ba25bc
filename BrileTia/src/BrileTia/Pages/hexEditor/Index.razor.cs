/*
 * Runs a two-panel hex editor page. Each panel loads a file of up to 10 MB into HexEditorService,
 * which owns the bytes, the edit history and the generated rows; this component keeps only the
 * file ids, display state and search state for each panel. The edit paths here (a HexView's
 * OnByteChanged, undo, redo, paste, byte-pair swap and replace) end by re-running
 * ComputeDifferences when both panels hold a file, so the highlighted offsets and the batches of
 * adjacent differences follow the data. A selection made in either panel is kept as one inclusive
 * range that is mirrored onto both views and drives a drawer comparing checksums of that range in
 * each file. Search runs either once across both files, merging hits by offset, or separately per
 * panel. Keyboard shortcuts arrive from JavaScript through a DotNetObjectReference registered
 * after the first render and released on dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BrileTia.Services;
using BrileTia.tools;

namespace BrileTia.Pages.hexEditor;

/// <summary>
/// Routable page component that builds its markup by hand in BuildRenderTree. All panel, diff,
/// selection and search state lives in the fields below and is read fresh on each render, so
/// handlers change fields and then re-render, either through StateHasChanged or through the
/// re-render that follows a UI event.
/// </summary>
[Route("/hexEditor")]
public class Index : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// True while an uploaded file is being read and parsed; BuildRenderTree shows a loading
    /// overlay while it is set, and HandleFileSelected resets it in its finally block so a failed
    /// load does not leave the overlay up.
    /// </summary>
    private bool load;

    // Left panel state
    private string? fileIdLeft;
    /// <summary>
    /// Display name of the left file, also used as the download name. It is paired with fileIdLeft,
    /// which is null while the panel is empty and otherwise is the key every hexService call for
    /// this panel takes; ConfirmClear resets both.
    /// </summary>
    private string currentFileNameLeft = "";
    /// <summary>
    /// Rows built once by hexService.GenerateHexRows at load time and handed to the left HexView;
    /// RenderFileSlot shows the dropzone instead of a panel whenever this list is empty.
    /// </summary>
    private List<HexRow> hexRowsLeft = new();
    /// <summary>
    /// Byte count of the file as uploaded, shown in the panel header through FormatFileSize; edits
    /// made afterwards do not update it.
    /// </summary>
    private long fileSizeLeft = 0;
    /// <summary>
    /// Set by dragenter and cleared by dragleave or drop, to add the drag-over class to the left
    /// dropzone.
    /// </summary>
    private bool isDraggingLeft;
    /// <summary>
    /// Captured from the left dropzone div and passed, together with the InputFile element, to the
    /// initDropZone script in OnAfterRenderAsync.
    /// </summary>
    private ElementReference dropzoneLeftRef;
    /// <summary>
    /// Reference to the left InputFile component, captured during render; null until the dropzone
    /// has been rendered once.
    /// </summary>
    private InputFile? inputFileLeftRef;

    // Right panel state
    private string? fileIdRight;
    /// <summary>
    /// The right-panel fields mirror the left ones one for one. Every method that takes isLeftPanel
    /// picks between the two sets, so a change to one side's handling has to be made for both.
    /// </summary>
    private string currentFileNameRight = "";
    private List<HexRow> hexRowsRight = new();
    private long fileSizeRight = 0;
    private bool isDraggingRight;
    private ElementReference dropzoneRightRef;
    private InputFile? inputFileRightRef;

    // Difference states
    private HashSet<int> differenceOffsets = new();
    /// <summary>
    /// Holds the same offsets as differenceOffsets in ascending order. The set is what HexView
    /// receives for per-byte highlighting, while this sorted list feeds the batch grouping and the
    /// count shown in the diff indicator.
    /// </summary>
    private List<int> differenceList = new();
    /// <summary>
    /// Runs of consecutive differing offsets as inclusive (Start, End) pairs in ascending order;
    /// differences at 3, 4, 5, 9 and 10 give (3, 5) and (9, 10).
    /// </summary>
    private List<(int Start, int End)> diffBatches = new();
    /// <summary>
    /// Equals diffBatches.Count after ComputeDifferences; the previous and next buttons are
    /// disabled while it is at most one.
    /// </summary>
    private int diffBatchCount = 0;
    /// <summary>
    /// Zero-based index into diffBatches of the batch being viewed; GetActiveDiffBatch passes that
    /// batch to both HexViews, and the indicator shows the index plus one.
    /// </summary>
    private int currentDiffBatch = 0;
    /// <summary>
    /// True for four seconds after a jump to a batch; passed to HexView as DiffBatchPulse.
    /// </summary>
    private bool diffBatchPulse = false;
    /// <summary>
    /// Owns the pending four-second timer that clears diffBatchPulse; each jump cancels the
    /// previous one so an older timer cannot switch the pulse off early.
    /// </summary>
    private CancellationTokenSource? pulseCts;
    
    // HexView references for cross-panel selection
    private HexView? hexViewLeft;
    /// <summary>
    /// Both HexView references are captured in RenderFileSlot and stay null until that panel has
    /// rendered a file, which is why every use goes through a null check or ?. access.
    /// </summary>
    private HexView? hexViewRight;

    // Modal states
    private bool showClearConfirmation;
    /// <summary>
    /// Which panel the open clear-confirmation modal will clear when confirmed; set together with
    /// showClearConfirmation.
    /// </summary>
    private bool clearLeftPanel;

    // Checksum drawer state
    private (int Start, int End)? currentSelection;
    /// <summary>
    /// currentSelection is one inclusive byte range shared by both panels. This id records which
    /// panel's file the range came from, and that file's length is what clamps range edits and
    /// arrow adjustments.
    /// </summary>
    private string? currentSelectionFileId;
    /// <summary>
    /// Checksums of the selected range in the left file, one entry per algorithm as returned by
    /// Crc.calculateCRC; the drawer pairs these with the right-hand list by index.
    /// </summary>
    private List<Crc.CRCResult> checksumResultsLeft = new();
    private List<Crc.CRCResult> checksumResultsRight = new();
    /// <summary>
    /// One calculator instance is reused for every checksum request from either panel.
    /// </summary>
    private readonly Crc crcCalculator = new();
    /// <summary>
    /// Whether the checksum drawer is expanded; the drawer itself is styled hidden while no
    /// selection exists.
    /// </summary>
    private bool isDrawerOpen = false;
    
    // Selection edit state
    private bool isEditingRange = false;
    /// <summary>
    /// Hex text for the start and end fields while isEditingRange is true; ApplyRangeEdit filters
    /// and parses them.
    /// </summary>
    private string editStartHex = "";
    private string editEndHex = "";

    // Global search state (combined mode)
    private bool searchCombinedMode = true;
    /// <summary>
    /// Search mode is compared as the literal strings "hex" and "ascii"; the search and replace
    /// methods treat anything other than "hex" as ASCII.
    /// </summary>
    private string searchModeGlobal = "hex";
    private string searchQueryGlobal = "";
    private string replaceValueGlobal = "";
    private bool showReplaceGlobal = false;
    /// <summary>
    /// Merged hits of the combined search, ascending by offset. Each entry's FileId holds the tag
    /// "left", "right" or "both" rather than a hexService id, and FileIdsOf turns that tag back
    /// into file ids.
    /// </summary>
    private List<SearchResult> searchResultsGlobal = new();
    /// <summary>
    /// Index of the highlighted hit in searchResultsGlobal, shown as index plus one in the results
    /// counter.
    /// </summary>
    private int currentSearchIndexGlobal = 0;
    /// <summary>
    /// Set once a search has run, so that an empty result list renders "No results" instead of
    /// nothing.
    /// </summary>
    private bool searchExecutedGlobal = false;

    // Separate search states per panel
    private string searchModeLeft = "hex";
    /// <summary>
    /// Per-panel search fields used when searchCombinedMode is false; the hits stored for a panel
    /// carry that panel's real file id.
    /// </summary>
    private string searchQueryLeft = "";
    private string replaceValueLeft = "";
    private bool showReplaceLeft = false;
    private List<SearchResult> searchResultsLeft = new();
    private int currentSearchIndexLeft = 0;
    private bool searchExecutedLeft = false;

    /// <summary>
    /// Right-panel counterparts of the left search fields above.
    /// </summary>
    private string searchModeRight = "hex";
    private string searchQueryRight = "";
    private string replaceValueRight = "";
    private bool showReplaceRight = false;
    private List<SearchResult> searchResultsRight = new();
    private int currentSearchIndexRight = 0;
    private bool searchExecutedRight = false;

    // Dropzone JS init flag
    private bool dropzonesInitialized;

    // Go to offset modal state
    private bool showGoToOffset;
    /// <summary>
    /// Raw text from the go-to-offset input; goToOffsetError holds the message shown under it after
    /// a failed ExecuteGoToOffset.
    /// </summary>
    private string goToOffsetValue = "";
    private string? goToOffsetError;

    // Keyboard shortcut handling
    private DotNetObjectReference<Index>? dotNetRef;
    /// <summary>
    /// dotNetRef is the handle the registered JavaScript key handler uses to call the JSInvokable
    /// shortcut methods; this flag records that registration completed, so DisposeAsync only
    /// unregisters what was registered.
    /// </summary>
    private bool keyHandlerRegistered = false;

    /// <summary>
    /// Holds loaded files by id and provides byte reads and writes, undo and redo, and row
    /// generation. Byte values in this component are all read and written through its methods; only
    /// lengths are taken from HexFile.Data directly.
    /// </summary>
    [Inject] private HexEditorService hexService { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private BrileTia.Services.InformationDialogService informationDialogService { get; set; } = default!;
    /// <summary>
    /// Supplies the session whose user Demo flag blocks file loading.
    /// </summary>
    [Inject] private ApiService api { get; set; } = default!;

    /// <summary>
    /// On the first render registers the keyboard handler and then shows the demo notice for a demo
    /// user. Separately, and once only, it hands each empty panel's dropzone element and InputFile
    /// element to the initDropZone script. This step has to wait until after a render because
    /// element references are only filled in once the markup exists.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // The reference lets the script call the JSInvokable shortcut handlers on this
            // instance; DisposeAsync releases it.
            dotNetRef = DotNetObjectReference.Create(this);
            await JS.InvokeVoidAsync("registerHexEditorKeyHandler", dotNetRef);
            keyHandlerRegistered = true;

            // A null Demo flag counts as a non-demo user.
            if (api.Session.User.Demo ?? false)
            {
                // This only shows a notice; the actual block on loading is in HandleFileSelected.
                informationDialogService.ShowInformationDialog("Demo version does not allow to execute this action.");
            }
        }

        // Initialize both dropzones once after first render (before any files are loaded)
        if (!dropzonesInitialized)
        {
            // Checks that the panel is still empty and its InputFile was captured; a panel already
            // showing a file has no dropzone to wire.
            if (fileIdLeft == null && inputFileLeftRef != null)
            {
                await JS.InvokeVoidAsync("initDropZone", dropzoneLeftRef, inputFileLeftRef.Element);
            }

            if (fileIdRight == null && inputFileRightRef != null)
            {
                await JS.InvokeVoidAsync("initDropZone", dropzoneRightRef, inputFileRightRef.Element);
            }

            // Set even when a reference was missing, so the dropzone wiring is attempted on one
            // render only.
            dropzonesInitialized = true;
        }
    }

    /// <summary>
    /// Tears down in the reverse order of setup: it removes the JavaScript key handler before
    /// releasing the .NET reference that handler calls into, then cancels any pending pulse timer
    /// so its continuation does not run after disposal.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (keyHandlerRegistered)
        {
            try
            {
                await JS.InvokeVoidAsync("unregisterHexEditorKeyHandler");
            }
            catch { /* Ignore if JS already disposed */ }
        }
        // Released after unregistering so the script stops calling before the reference becomes
        // invalid.
        dotNetRef?.Dispose();

        // Cancel running timer
        pulseCts?.Cancel();
        pulseCts?.Dispose();
    }

    /// <summary>
    /// Reads the chosen file fully into memory, registers it with hexService under a new id, builds
    /// its rows and, when the other panel also holds a file, recomputes the differences. Demo users
    /// return at once without a load. Any failure is written to the console, and the loading
    /// overlay is removed either way.
    /// </summary>
    private async Task HandleFileSelected(InputFileChangeEventArgs e, bool isLeftPanel)
    {
        if (api.Session.User.Demo ?? false)
        {
            // Re-render only; no file is read, so the panel keeps its dropzone.
            StateHasChanged();
            return;
        }

        var selectedFile = e.File;
        // No file chosen: nothing to do, and the overlay is never shown.
        if (selectedFile == null) return;

        // The loading overlay is rendered before the possibly slow read starts.
        load = true;
        StateHasChanged();

        try
        {
            // maxAllowedSize is in bytes, so 10 * 1024 * 1024 = 10,485,760; a larger file makes
            // this call throw, and the catch below handles it.
            using var stream = selectedFile.OpenReadStream(maxAllowedSize: 10 * 1024 * 1024); // 10MB max
            using var ms = new MemoryStream();
            // The upload stream is read asynchronously into memory; ToArray then gives the byte
            // array that LoadFile takes.
            await stream.CopyToAsync(ms);
            var fileBytes = ms.ToArray();

            if (isLeftPanel)
            {
                currentFileNameLeft = selectedFile.Name;
                // The size comes from the bytes actually read rather than the size the browser
                // reported.
                fileSizeLeft = fileBytes.Length;
                // LoadFile returns the id used by every later hexService call for this panel; the
                // rows are generated from that stored copy.
                fileIdLeft = hexService.LoadFile(fileBytes, currentFileNameLeft);
                hexRowsLeft = hexService.GenerateHexRows(fileIdLeft);
            }
            else
            {
                currentFileNameRight = selectedFile.Name;
                fileSizeRight = fileBytes.Length;
                fileIdRight = hexService.LoadFile(fileBytes, currentFileNameRight);
                hexRowsRight = hexService.GenerateHexRows(fileIdRight);
            }

            // Compute differences if both files loaded
            if (fileIdLeft != null && fileIdRight != null)
            {
                // Differences need both files; with one panel still empty the diff state is left
                // as it is.
                ComputeDifferences();
            }
        }
        catch (Exception ex)
        {
            // Failures, including a file over the size limit, only reach the console; the user is
            // shown no message.
            Console.WriteLine($"Error loading {(isLeftPanel ? "left" : "right")} file: {ex.Message}");
        }
        finally
        {
            load = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Rebuilds all diff state from scratch: every offset where the two files' bytes differ, plus
    /// every offset past the end of the shorter file. It then groups the sorted offsets into runs
    /// of consecutive offsets. For a 10-byte and a 12-byte file that agree except at offset 4, the
    /// offsets are 4, 10 and 11, and the batches are (4, 4) and (10, 11). The batch index resets to
    /// the first batch on each call, so any edit that triggers a recompute moves diff navigation
    /// back to the start.
    /// </summary>
    private void ComputeDifferences()
    {
        // Cleared before the null checks, so a call with a missing file leaves no stale highlights
        // behind.
        differenceOffsets.Clear();
        differenceList.Clear();
        diffBatches.Clear();
        diffBatchCount = 0;
        currentDiffBatch = 0;

        if (fileIdLeft == null || fileIdRight == null)
            return;

        HexFile? leftFile = hexService.GetFile(fileIdLeft);
        HexFile? rightFile = hexService.GetFile(fileIdRight);

        if (leftFile == null || rightFile == null)
            return;

        // Lengths come from HexFile.Data, while byte values come from GetByteAt.
        var minLength = Math.Min(leftFile.Data.Length, rightFile.Data.Length);
        var maxLength = Math.Max(leftFile.Data.Length, rightFile.Data.Length);

        // Compare overlapping region
        for (int i = 0; i < minLength; i++)
        {
            // Only the overlapping region can be compared byte for byte; offsets beyond the
            // shorter file are handled by the next loop.
            if (hexService.GetByteAt(fileIdLeft, i) != hexService.GetByteAt(fileIdRight, i))
            {
                differenceOffsets.Add(i);
            }
        }

        // Files with different sizes
        for (int i = minLength; i < maxLength; i++)
        {
            // Every offset that exists only in the longer file counts as a difference. A size
            // mismatch therefore adds a run reaching the end of the longer file, which merges with
            // any difference run that ends just before it.
            differenceOffsets.Add(i);
        }

        // Create a sorted list of all diff offsets and group into batches
        differenceList = differenceOffsets.OrderBy(x => x).ToList();

        if (differenceList.Count > 0)
        {
            var batchStart = differenceList[0];
            var batchEnd = batchStart;

            // Walks the sorted offsets and keeps the open run in batchStart..batchEnd. A gap,
            // meaning the next offset is not batchEnd + 1, closes the run and opens a new one at
            // that offset. With 3, 4, 5, 9: offsets 4 and 5 extend the run, and 9 closes (3, 5)
            // and starts a new run at 9.
            for (int i = 1; i < differenceList.Count; i++)
            {
                if (differenceList[i] != batchEnd + 1)
                {
                    diffBatches.Add((batchStart, batchEnd));
                    batchStart = differenceList[i];
                }
                batchEnd = differenceList[i];
            }
            // The last open run is only added after the loop ends.
            diffBatches.Add((batchStart, batchEnd));
            diffBatchCount = diffBatches.Count;
        }
    }

    /// <summary>
    /// Steps back one batch with wrap-around: with 4 batches, index 0 goes to (0 - 1 + 4) % 4 = 3.
    /// Adding the count before the modulo keeps the result non-negative, since C# % of a negative
    /// number is negative. With one batch or none, nothing happens.
    /// </summary>
    private async Task PrevDiffBatch()
    {
        if (diffBatchCount <= 1) return;
        currentDiffBatch = (currentDiffBatch - 1 + diffBatchCount) % diffBatchCount;
        await ScrollToDiffBatch();
    }

    /// <summary>
    /// Steps forward with wrap-around, so index 3 of 4 becomes 0, then scrolls both panels to the
    /// new batch.
    /// </summary>
    private async Task NextDiffBatch()
    {
        if (diffBatchCount <= 1) return;
        currentDiffBatch = (currentDiffBatch + 1) % diffBatchCount;
        await ScrollToDiffBatch();
    }

    /// <summary>
    /// Scrolls both panels to the row holding the start of the current batch and turns on the pulse
    /// highlight for four seconds. Rows are 16 bytes here, so a batch starting at 0x35 (53) lands
    /// on row 3.
    /// </summary>
    private async Task ScrollToDiffBatch()
    {
        if (currentDiffBatch < 0 || currentDiffBatch >= diffBatches.Count) return;
        int rowIndex = diffBatches[currentDiffBatch].Start / 16;

        // Scroll both panels to the row of the diff
        await JS.InvokeVoidAsync("scrollHexToRow", true, rowIndex);
        await JS.InvokeVoidAsync("scrollHexToRow", false, rowIndex);

        // Cancel existing timer + start new one
        pulseCts?.Cancel();
        pulseCts = new CancellationTokenSource();
        var token = pulseCts.Token;

        // The pulse starts at once, and this render shows it before the timer begins.
        diffBatchPulse = true;
        StateHasChanged();

        // Fire-and-forget timer. The re-render from the continuation goes through InvokeAsync, and
        // the token check covers a cancellation that arrives between the delay finishing and the
        // continuation running.
        _ = Task.Delay(4000, token).ContinueWith(_ =>
        {
            if (!token.IsCancellationRequested)
            {
                diffBatchPulse = false;
                InvokeAsync(StateHasChanged);
            }
        }, TaskContinuationOptions.OnlyOnRanToCompletion);
    }

    /// <summary>
    /// Returns the batch that HexView should treat as active, or null when the index is outside the
    /// batch list, as happens with no batches.
    /// </summary>
    private (int Start, int End)? GetActiveDiffBatch()
    {
        if (currentDiffBatch < 0 || currentDiffBatch >= diffBatches.Count) return null;
        return diffBatches[currentDiffBatch];
    }

    /// <summary>
    /// Opens the confirmation modal for one panel; the unload itself happens only in ConfirmClear.
    /// </summary>
    private void ShowClearConfirmation(bool isLeftPanel)
    {
        clearLeftPanel = isLeftPanel;
        showClearConfirmation = true;
        StateHasChanged();
    }

    private void HideClearConfirmation()
    {
        showClearConfirmation = false;
        StateHasChanged();
    }

    /// <summary>
    /// Unloads the chosen panel's file from hexService and resets that panel's fields, so
    /// RenderFileSlot shows the dropzone again. With the other panel still loaded there is nothing
    /// to compare, so the highlight set and the sorted list are emptied; the diff indicator is only
    /// rendered while both files are loaded.
    /// </summary>
    private void ConfirmClear()
    {
        if (clearLeftPanel)
        {
            if (fileIdLeft != null)
            {
                hexService.UnloadFile(fileIdLeft);
            }
            fileIdLeft = null;
            currentFileNameLeft = "";
            fileSizeLeft = 0;
            // Emptying the rows is what makes RenderFileSlot switch this panel back to the
            // dropzone.
            hexRowsLeft.Clear();
        }
        else
        {
            if (fileIdRight != null)
            {
                hexService.UnloadFile(fileIdRight);
            }
            fileIdRight = null;
            currentFileNameRight = "";
            fileSizeRight = 0;
            hexRowsRight.Clear();
        }

        // Recompute differences if both files still loaded
        if (fileIdLeft != null && fileIdRight != null)
        {
            ComputeDifferences();
        }
        else
        {
            differenceOffsets.Clear();
            differenceList.Clear();
        }

        HideClearConfirmation();
    }

    /// <summary>
    /// Opens the go-to-offset modal with an empty input and no error left over from an earlier
    /// attempt.
    /// </summary>
    private void ShowGoToOffset()
    {
        goToOffsetValue = "";
        goToOffsetError = null;
        showGoToOffset = true;
        StateHasChanged();
    }

    private void HideGoToOffset()
    {
        showGoToOffset = false;
        goToOffsetError = null;
        StateHasChanged();
    }

    /// <summary>
    /// Callback for either HexView's OnByteChanged. It re-derives the differences after an edit
    /// made inside a view, then re-renders so the indicator and highlights update.
    /// </summary>
    private void OnByteChangedHandler()
    {
        if (fileIdLeft != null && fileIdRight != null)
        {
            ComputeDifferences();
        }
        StateHasChanged();
    }

    /// <summary>
    /// Asks hexService to undo the last change to one panel's file. A null result means nothing was
    /// undone, and then neither the diffs nor the view are refreshed.
    /// </summary>
    private void PerformUndo(bool isLeftPanel)
    {
        var fileId = isLeftPanel ? fileIdLeft : fileIdRight;
        if (fileId == null) return;

        var result = hexService.Undo(fileId);
        if (result != null)
        {
            if (fileIdLeft != null && fileIdRight != null)
                ComputeDifferences();
            StateHasChanged();
        }
    }

    /// <summary>
    /// Mirror of PerformUndo for the redo history; a null result from Redo leaves everything
    /// untouched.
    /// </summary>
    private void PerformRedo(bool isLeftPanel)
    {
        var fileId = isLeftPanel ? fileIdLeft : fileIdRight;
        if (fileId == null) return;

        var result = hexService.Redo(fileId);
        if (result != null)
        {
            if (fileIdLeft != null && fileIdRight != null)
                ComputeDifferences();
            StateHasChanged();
        }
    }

    /// <summary>
    /// Exchanges every adjacent byte pair in place starting at offset 0, so 01 02 03 04 05 becomes
    /// 02 01 04 03 05. An odd trailing byte is left alone, and files under two bytes are skipped.
    /// Each byte is written by its own ChangeByte call with recordUndo set, so one pair adds two
    /// recorded changes to the undo history.
    /// </summary>
    private void SwapEntireFile(bool isLeftPanel)
    {
        var fileId = isLeftPanel ? fileIdLeft : fileIdRight;
        if (fileId == null) return;

        int length = hexService.GetFileLength(fileId);
        if (length < 2) return;

        // The bound length - 1 stops before a lone last byte: for length 5 the loop visits offsets
        // 0 and 2 only.
        for (int i = 0; i < length - 1; i += 2)
        {
            // Both bytes are read before either write, so the second write still uses the original
            // first byte.
            byte b1 = hexService.GetByteAt(fileId, i);
            byte b2 = hexService.GetByteAt(fileId, i + 1);
            hexService.ChangeByte(fileId, i, b2, recordUndo: true);
            hexService.ChangeByte(fileId, i + 1, b1, recordUndo: true);
        }

        if (fileIdLeft != null && fileIdRight != null)
            ComputeDifferences();
        StateHasChanged();
    }

    /// <summary>
    /// Puts the panel's selected bytes on the clipboard as uppercase two-digit hex separated by
    /// spaces, so bytes 0xDE and 0xAD give "DE AD". The selection is inclusive at both ends, and
    /// the output is a format that PasteToSelection accepts back. Nothing is copied without a
    /// loaded file, a captured view and a selection.
    /// </summary>
    private async Task CopySelection(bool isLeftPanel)
    {
        var fileId = isLeftPanel ? fileIdLeft : fileIdRight;
        var hexView = isLeftPanel ? hexViewLeft : hexViewRight;
        if (fileId == null || hexView == null) return;

        var selection = hexView.GetSelection();
        if (selection == null) return;

        var (start, end) = selection.Value;
        var hexBytes = new List<string>();
        for (int i = start; i <= end; i++)
        {
            byte b = hexService.GetByteAt(fileId, i);
            hexBytes.Add(b.ToString("X2"));
        }

        string hexText = string.Join(" ", hexBytes);
        await JS.InvokeVoidAsync("copyToClipboard", hexText);
    }

    /// <summary>
    /// Reads the clipboard text, turns it into bytes and overwrites the file starting at the
    /// selection start. Spaces, dashes and colons are dropped and one leading 0x is removed, so
    /// "0xDE AD" and "DE-AD" both give DE AD. Any other non-hex character, an odd digit count or an
    /// empty result cancels the paste. Writing stops at the end of the file, and the selection end
    /// does not limit how many bytes are written.
    /// </summary>
    private async Task PasteToSelection(bool isLeftPanel)
    {
        var fileId = isLeftPanel ? fileIdLeft : fileIdRight;
        var hexView = isLeftPanel ? hexViewLeft : hexViewRight;
        if (fileId == null || hexView == null) return;

        var selection = hexView.GetSelection();
        if (selection == null) return;

        try
        {
            // The browser can refuse clipboard access; the surrounding catch turns any failure
            // into a silent no-op.
            string? clipboardText = await JS.InvokeAsync<string?>("readFromClipboard");
            if (string.IsNullOrEmpty(clipboardText)) return;

            // Line breaks inside the text are not removed here, so they make the regex below
            // reject the paste; Trim only takes whitespace off the ends.
            string hex = clipboardText.Replace(" ", "").Replace("-", "").Replace(":", "").Trim();
            if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                hex = hex.Substring(2);

            // The * quantifier accepts an empty string, which is why the byte count is checked
            // again below.
            if (!Regex.IsMatch(hex, @"^[0-9A-Fa-f]*$")) return;
            if (hex.Length % 2 != 0) return;

            var bytes = new List<byte>();
            for (int i = 0; i < hex.Length; i += 2)
                bytes.Add(Convert.ToByte(hex.Substring(i, 2), 16));

            // Reached when nothing is left after stripping, for example a clipboard holding just
            // "0x".
            if (bytes.Count == 0) return;

            int startOffset = selection.Value.start;
            int fileLength = hexService.GetFileLength(fileId);

            // For a 4-byte paste at offset 6 of an 8-byte file, only offsets 6 and 7 are written
            // and the remaining bytes are dropped.
            for (int i = 0; i < bytes.Count && (startOffset + i) < fileLength; i++)
                hexService.ChangeByte(fileId, startOffset + i, bytes[i], recordUndo: true);

            if (fileIdLeft != null && fileIdRight != null)
                ComputeDifferences();
            StateHasChanged();
        }
        catch
        {
            // Clipboard read failed
        }
    }

    /// <summary>
    /// Called from the JavaScript key handler. It copies from the left panel when that has a
    /// selection and otherwise from the right, so with selections in both panels the left one wins.
    /// </summary>
    [JSInvokable]
    public async Task HandleCopyShortcut()
    {
        var leftSelection = hexViewLeft?.GetSelection();
        var rightSelection = hexViewRight?.GetSelection();

        if (leftSelection != null)
            await CopySelection(true);
        else if (rightSelection != null)
            await CopySelection(false);
    }

    /// <summary>
    /// Uses the same panel choice as the copy shortcut, left selection first and then right; with
    /// no selection nothing is pasted.
    /// </summary>
    [JSInvokable]
    public async Task HandlePasteShortcut()
    {
        var leftSelection = hexViewLeft?.GetSelection();
        var rightSelection = hexViewRight?.GetSelection();

        if (leftSelection != null)
            await PasteToSelection(true);
        else if (rightSelection != null)
            await PasteToSelection(false);
    }

    /// <summary>
    /// Chooses which panel to undo. A panel with a selection comes first, left before right;
    /// without one, it takes the first panel whose history can undo. So with no selection and undo
    /// history in both panels, the left file is undone.
    /// </summary>
    [JSInvokable]
    public void HandleUndoShortcut()
    {
        var leftSelection = hexViewLeft?.GetSelection();
        var rightSelection = hexViewRight?.GetSelection();

        if (leftSelection != null && fileIdLeft != null) { PerformUndo(true); return; }
        if (rightSelection != null && fileIdRight != null) { PerformUndo(false); return; }

        if (fileIdLeft != null && hexService.CanUndo(fileIdLeft)) { PerformUndo(true); return; }
        if (fileIdRight != null && hexService.CanUndo(fileIdRight)) { PerformUndo(false); }
    }

    /// <summary>
    /// Redo counterpart of the undo shortcut with the same priority: the selected panel first, left
    /// before right, then any panel that can redo.
    /// </summary>
    [JSInvokable]
    public void HandleRedoShortcut()
    {
        var leftSelection = hexViewLeft?.GetSelection();
        var rightSelection = hexViewRight?.GetSelection();

        if (leftSelection != null && fileIdLeft != null) { PerformRedo(true); return; }
        if (rightSelection != null && fileIdRight != null) { PerformRedo(false); return; }

        if (fileIdLeft != null && hexService.CanRedo(fileIdLeft)) { PerformRedo(true); return; }
        if (fileIdRight != null && hexService.CanRedo(fileIdRight)) { PerformRedo(false); }
    }

    /// <summary>
    /// Enter submits and Escape closes the go-to-offset modal; other keys are left to normal input.
    /// </summary>
    private async Task HandleGoToOffsetKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
        {
            await ExecuteGoToOffset();
        }
        else if (e.Key == "Escape")
        {
            HideGoToOffset();
        }
    }

    /// <summary>
    /// Parses the typed hexadecimal offset, checks it against the longer loaded file, selects that
    /// single byte in each panel whose file reaches it, and scrolls there. Both "0x1A3F" and "1a3f"
    /// give 6719. Every failure sets goToOffsetError and keeps the modal open; success closes it.
    /// </summary>
    private async Task ExecuteGoToOffset()
    {
        goToOffsetError = null;
        var hex = goToOffsetValue.Trim();

        if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            hex = hex.Substring(2);

        // Checked before parsing so non-hex text gets its own message; the regex needs at least
        // one digit.
        if (string.IsNullOrEmpty(hex) || !Regex.IsMatch(hex, @"^[0-9A-Fa-f]+$"))
        {
            goToOffsetError = "Invalid hex value";
            StateHasChanged();
            return;
        }

        // In HexNumber style an int parse reads eight digits as two's complement, so "80000000"
        // comes back negative and the range check below rejects it. Values needing more than eight
        // digits overflow and land here.
        if (!int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out int offset))
        {
            goToOffsetError = "Offset too large";
            StateHasChanged();
            return;
        }

        var leftFile = fileIdLeft != null ? hexService.GetFile(fileIdLeft) : null;
        var rightFile = fileIdRight != null ? hexService.GetFile(fileIdRight) : null;

        if (leftFile == null && rightFile == null)
        {
            goToOffsetError = "No file loaded";
            StateHasChanged();
            return;
        }

        // The range is checked against the longer file. With files of 0x100 and 0x80 bytes the
        // limit is 0xFF, and an offset of 0x90 is accepted but selects only in the longer file.
        int maxOffset = Math.Max(leftFile?.Data.Length ?? 0, rightFile?.Data.Length ?? 0) - 1;
        if (offset < 0 || offset > maxOffset)
        {
            goToOffsetError = $"Offset out of range (max: 0x{maxOffset:X})";
            StateHasChanged();
            return;
        }

        // Both views are cleared first, so a panel too short for the offset does not keep an older
        // selection.
        hexViewLeft?.ClearSelection();
        hexViewRight?.ClearSelection();

        if (leftFile != null && offset < leftFile.Data.Length)
            hexViewLeft?.SetSelection(offset, offset);
        if (rightFile != null && offset < rightFile.Data.Length)
            hexViewRight?.SetSelection(offset, offset);

        // Scrolling goes through the left view's ScrollToOffset, or the right one's when only the
        // right panel has a file.
        if (leftFile != null && hexViewLeft != null)
            await hexViewLeft.ScrollToOffset(offset);
        else if (hexViewRight != null)
            await hexViewRight.ScrollToOffset(offset);

        HideGoToOffset();
    }

    /// <summary>
    /// Receives selection changes from either HexView and debounces them. The new range is stored
    /// at once, and after 100 ms the checksums and the mirrored selection are produced only if no
    /// newer change has replaced it. A null selection is stored as well and empties both checksum
    /// lists without waiting; isDrawerOpen is left unchanged in that case.
    /// </summary>
    private async void OnSelectionChanged((int Start, int End)? selection, bool isLeftPanel)
    {
        currentSelection = selection;
        currentSelectionFileId = isLeftPanel ? fileIdLeft : fileIdRight;

        if (selection.HasValue && currentSelectionFileId != null)
        {
            // Dragging across bytes produces a run of callbacks; each waits here, and only the one
            // whose range is still current after the pause does the work.
            await Task.Delay(100);

            // Nullable tuple equality compares both Start and End, so a later change that ends on
            // the same range still counts as current.
            if (currentSelection == selection)
            {
                CalculateChecksums();
                // Copies the range onto both views, so a selection made in one panel also appears
                // in the other.
                UpdateHexViewSelection();
                isDrawerOpen = true;
                await InvokeAsync(StateHasChanged);
            }
        }
        else
        {
            checksumResultsLeft.Clear();
            checksumResultsRight.Clear();
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Computes checksums of the same range in each loaded file, clamping the end to each file's
    /// own last byte. With a selection of 0x10 to 0x1F and a left file of 0x18 bytes, the left sums
    /// cover 0x10 to 0x17 (8 bytes), while a larger right file gets all 16. A start at or past a
    /// file's end yields no result for that file, and the lists are replaced rather than appended
    /// to.
    /// </summary>
    private void CalculateChecksums()
    {
        // Cleared first, so a file that no longer covers the range keeps no stale result.
        checksumResultsLeft.Clear();
        checksumResultsRight.Clear();

        if (!currentSelection.HasValue) return;

        var (startOffset, endOffset) = currentSelection.Value;

        if (fileIdLeft != null)
        {
            HexFile? file = hexService.GetFile(fileIdLeft);
            if (file != null)
            {
                // For a file shorter than the start, effectiveEnd - start + 1 drops to zero or
                // below and the length test skips that file.
                int effectiveEnd = Math.Min(endOffset, file.Data.Length - 1);
                int length = effectiveEnd - startOffset + 1;
                if (length > 0 && startOffset < file.Data.Length)
                {
                    // Bytes are gathered one at a time through GetByteAt into a list whose
                    // capacity is the exact range length.
                    var dataForCrc = new List<byte>(length);
                    for (int i = startOffset; i <= effectiveEnd; i++)
                        dataForCrc.Add(hexService.GetByteAt(fileIdLeft, i));
                    checksumResultsLeft = crcCalculator.calculateCRC(dataForCrc);
                }
            }
        }

        if (fileIdRight != null)
        {
            HexFile? file = hexService.GetFile(fileIdRight);
            if (file != null)
            {
                int effectiveEnd = Math.Min(endOffset, file.Data.Length - 1);
                int length = effectiveEnd - startOffset + 1;
                if (length > 0 && startOffset < file.Data.Length)
                {
                    var dataForCrc = new List<byte>(length);
                    for (int i = startOffset; i <= effectiveEnd; i++)
                        dataForCrc.Add(hexService.GetByteAt(fileIdRight, i));
                    checksumResultsRight = crcCalculator.calculateCRC(dataForCrc);
                }
            }
        }
    }

    /// <summary>
    /// Drops the shared range and its checksums and collapses the drawer; the drawer then hides
    /// because currentSelection is null. Only this component's selection state is reset here.
    /// </summary>
    private void ClearSelection()
    {
        currentSelection = null;
        currentSelectionFileId = null;
        checksumResultsLeft.Clear();
        checksumResultsRight.Clear();
        isDrawerOpen = false;
        StateHasChanged();
    }

    /// <summary>
    /// Expands or collapses the drawer. Clicks on its range controls and on the Clear button stop
    /// propagation, so they do not reach this toggle.
    /// </summary>
    private void ToggleDrawer()
    {
        isDrawerOpen = !isDrawerOpen;
        StateHasChanged();
    }

    /// <summary>
    /// Picks a unit by size: whole bytes below 1024, KB with one decimal below 1 MiB, and MB with
    /// two decimals otherwise. So 1536 gives "1.5 KB" and 3,145,728 gives "3.00 MB"; the decimal
    /// separator follows the current culture.
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes / (1024.0 * 1024.0):F2} MB";
    }

    /// <summary>
    /// Formats the shared range as two eight-digit hex offsets plus an inclusive byte count, so
    /// (0x10, 0x1F) gives "0x00000010 - 0x0000001F (16 bytes)". The result is empty while nothing
    /// is selected.
    /// </summary>
    private string selectionRangeText
    {
        get
        {
            if (!currentSelection.HasValue) return "";
            var (start, end) = currentSelection.Value;
            var totalBytes = end - start + 1;
            return $"0x{start:X8} - 0x{end:X8} ({totalBytes:N0} bytes)";
        }
    }

    /// <summary>
    /// Turns the calculator's range-error string into the short label shown in the drawer; every
    /// other value passes through unchanged.
    /// </summary>
    private static string FormatChecksumValue(string value)
    {
        return value == "Incorrect Selection Range" ? "Invalid range" : value;
    }
    
    #region Selection Edit Methods
    
    /// <summary>
    /// Switches the drawer's start and end labels to text inputs pre-filled with the current range
    /// as eight hex digits, which matches the inputs' maxlength of 8.
    /// </summary>
    private void StartRangeEdit()
    {
        if (!currentSelection.HasValue) return;
        editStartHex = currentSelection.Value.Start.ToString("X8");
        editEndHex = currentSelection.Value.End.ToString("X8");
        isEditingRange = true;
    }
    
    /// <summary>
    /// Leaves the range unchanged; the typed text stays in the edit fields until the next
    /// StartRangeEdit overwrites it.
    /// </summary>
    private void CancelRangeEdit()
    {
        isEditingRange = false;
    }
    
    /// <summary>
    /// Keeps only hex digits from both fields, parses them, puts them in ascending order and clamps
    /// them to the selection's file, then stores the new range and refreshes the checksums and both
    /// views. Typing "1F" and "10" selects 0x10 to 0x1F, and an end of 0x200 in a 0x100-byte file
    /// becomes 0xFF. A field left empty by filtering, or a failed parse, closes the editor without
    /// changing the range.
    /// </summary>
    private void ApplyRangeEdit()
    {
        // ToUpper lets lower-case digits pass the filter, and every other character is stripped. A
        // typed "0x1F" becomes "0X1F" and then "01F", which still parses as 0x1F.
        editStartHex = new string(editStartHex.ToUpper().Where(c => "0123456789ABCDEF".Contains(c)).ToArray());
        editEndHex = new string(editEndHex.ToUpper().Where(c => "0123456789ABCDEF".Contains(c)).ToArray());

        if (string.IsNullOrEmpty(editStartHex) || string.IsNullOrEmpty(editEndHex))
        {
            isEditingRange = false;
            return;
        }

        // Read as 64-bit so that 8 digits never parse as negative; "80000000" is past any file
        // and is clamped to its end below.
        if (long.TryParse(editStartHex, System.Globalization.NumberStyles.HexNumber, null, out long newStart) &&
            long.TryParse(editEndHex, System.Globalization.NumberStyles.HexNumber, null, out long newEnd))
        {
            // Reversed input is swapped rather than rejected.
            if (newStart > newEnd) (newStart, newEnd) = (newEnd, newStart);

            if (currentSelectionFileId != null)
            {
                var file = hexService.GetFile(currentSelectionFileId);
                if (file != null)
                {
                    newEnd = Math.Min(newEnd, file.Data.Length - 1);
                    // Pulling the start down to the new end keeps Start <= End when both lie past
                    // the file, so 0x300 to 0x400 in a 0x100-byte file becomes 0xFF to 0xFF.
                    newStart = Math.Min(newStart, newEnd);
                }
            }

            currentSelection = ((int)newStart, (int)newEnd);
            CalculateChecksums();
            UpdateHexViewSelection();
        }

        isEditingRange = false;
    }
    
    /// <summary>
    /// Enter applies and Escape cancels the range edit; both the start and the end input use this
    /// handler.
    /// </summary>
    private void HandleRangeKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
        {
            ApplyRangeEdit();
        }
        else if (e.Key == "Escape")
        {
            CancelRangeEdit();
        }
    }
    
    /// <summary>
    /// Moves the range start by delta, staying between 0 and the current end, so the range cannot
    /// become empty or reversed. A start of 0 with delta -1 stays at 0, and a start equal to the
    /// end with delta +1 stays where it is. It needs a selection whose file is still loaded.
    /// </summary>
    private void AdjustStart(int delta)
    {
        if (!currentSelection.HasValue || currentSelectionFileId == null) return;
        var file = hexService.GetFile(currentSelectionFileId);
        if (file == null) return;
        
        var newStart = currentSelection.Value.Start + delta;
        newStart = Math.Max(0, newStart);
        newStart = Math.Min(newStart, currentSelection.Value.End);
        currentSelection = (newStart, currentSelection.Value.End);
        
        CalculateChecksums();
        UpdateHexViewSelection();
    }
    
    /// <summary>
    /// Moves the range end by delta, staying between the current start and the last byte of the
    /// selection's file. With a 0x20-byte file, an end of 0x1F plus one stays 0x1F; with a start of
    /// 0x10, an end of 0x10 minus one stays 0x10.
    /// </summary>
    private void AdjustEnd(int delta)
    {
        if (!currentSelection.HasValue || currentSelectionFileId == null) return;
        var file = hexService.GetFile(currentSelectionFileId);
        if (file == null) return;
        
        var newEnd = currentSelection.Value.End + delta;
        newEnd = Math.Max(currentSelection.Value.Start, newEnd);
        newEnd = Math.Min(newEnd, file.Data.Length - 1);
        currentSelection = (currentSelection.Value.Start, newEnd);
        
        CalculateChecksums();
        UpdateHexViewSelection();
    }
    
    #endregion

    /// <summary>
    /// Pushes the shared range to each panel that has a file. Both sides receive the same offsets,
    /// even when the range runs past the shorter file.
    /// </summary>
    private void UpdateHexViewSelection()
    {
        if (!currentSelection.HasValue) return;

        if (fileIdLeft != null)
            hexViewLeft?.SetSelection(currentSelection.Value.Start, currentSelection.Value.End);

        if (fileIdRight != null)
            hexViewRight?.SetSelection(currentSelection.Value.Start, currentSelection.Value.End);
    }

    /// <summary>
    /// Gets the file's bytes from hexService with edits applied and sends them as base64 to the
    /// downloadFile script, under the name the file was uploaded with. Base64 makes the payload
    /// about a third larger, so a 3 MB file becomes about 4 MB of text.
    /// </summary>
    private async Task DownloadFile(bool isLeftPanel)
    {
        var fileId = isLeftPanel ? fileIdLeft : fileIdRight;
        var fileName = isLeftPanel ? currentFileNameLeft : currentFileNameRight;
        if (fileId == null) return;

        byte[] fileData = hexService.GetFileDataWithModifications(fileId);
        string base64 = Convert.ToBase64String(fileData);
        
        await JS.InvokeVoidAsync("downloadFile", fileName, base64);
    }

    #region Global Search Methods

    /// <summary>
    /// Switches between one search bar across both files and a separate bar per panel. All queries
    /// and results are wiped, so neither mode shows hits left over from the other.
    /// </summary>
    private void ToggleSearchCombinedMode()
    {
        searchCombinedMode = !searchCombinedMode;
        ClearAllSearchResults();
    }

    /// <summary>
    /// Resets the query, results, index and executed flag for the combined search and for both
    /// panel searches; the modes and replace values are kept.
    /// </summary>
    private void ClearAllSearchResults()
    {
        searchQueryGlobal = "";
        searchResultsGlobal.Clear();
        currentSearchIndexGlobal = 0;
        searchExecutedGlobal = false;

        searchQueryLeft = "";
        searchResultsLeft.Clear();
        currentSearchIndexLeft = 0;
        searchExecutedLeft = false;

        searchQueryRight = "";
        searchResultsRight.Clear();
        currentSearchIndexRight = 0;
        searchExecutedRight = false;
    }

    private void SetSearchModeHexGlobal() => SetSearchModeGlobal("hex");
    private void SetSearchModeAsciiGlobal() => SetSearchModeGlobal("ascii");

    /// <summary>
    /// Changing mode drops existing hits, since hex and ASCII turn the same query into different
    /// bytes, but keeps the query text.
    /// </summary>
    private void SetSearchModeGlobal(string mode)
    {
        searchModeGlobal = mode;
        searchResultsGlobal.Clear();
        searchExecutedGlobal = false;
    }

    /// <summary>
    /// Clears the combined query and its hits; the mode and the replacement text stay.
    /// </summary>
    private void ClearSearchGlobal()
    {
        searchQueryGlobal = "";
        searchResultsGlobal.Clear();
        currentSearchIndexGlobal = 0;
        searchExecutedGlobal = false;
    }

    private void HandleSearchKeyDownGlobal(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
            ExecuteSearchGlobal();
    }

    /// <summary>
    /// Searches each loaded file for the same pattern and merges the hit offsets into one ascending
    /// list, tagging each as found in the left file, the right file or both. Hits at 0x10 and 0x40
    /// on the left and 0x10 on the right give one "both" entry at 0x10 and a "left" entry at 0x40.
    /// The first hit is selected and scrolled to. A blank query or unparsable hex leaves an empty
    /// list, which renders as No results.
    /// </summary>
    private void ExecuteSearchGlobal()
    {
        searchResultsGlobal.Clear();
        currentSearchIndexGlobal = 0;
        searchExecutedGlobal = true;

        // Results and index are reset, and the executed flag set, before this check, so an empty
        // query still counts as a search that found nothing.
        if (string.IsNullOrWhiteSpace(searchQueryGlobal))
            return;

        var queryResultsLeft = new HashSet<int>();
        var queryResultsRight = new HashSet<int>();
        // Hex mode uses the parsed byte count and ASCII mode the character count. Both files get
        // the same pattern, so either file yields the same value.
        var patternLength = 0;

        if (fileIdLeft != null)
        {
            List<SearchResult> results;
            if (searchModeGlobal == "hex")
            {
                var hexBytes = ParseHexString(searchQueryGlobal);
                // Hex input is parsed again for each file, and a value that yields no bytes ends
                // the whole search, including for the other file.
                if (hexBytes == null || hexBytes.Length == 0) return;
                patternLength = hexBytes.Length;
                results = SearchInFile(fileIdLeft, hexBytes, true);
            }
            else
            {
                patternLength = searchQueryGlobal.Length;
                results = SearchInFileAscii(fileIdLeft, searchQueryGlobal, true);
            }

            foreach (var result in results)
                queryResultsLeft.Add(result.Offset);
        }

        if (fileIdRight != null)
        {
            List<SearchResult> results;
            if (searchModeGlobal == "hex")
            {
                var hexBytes = ParseHexString(searchQueryGlobal);
                if (hexBytes == null || hexBytes.Length == 0) return;
                patternLength = hexBytes.Length;
                results = SearchInFile(fileIdRight, hexBytes, false);
            }
            else
            {
                patternLength = searchQueryGlobal.Length;
                results = SearchInFileAscii(fileIdRight, searchQueryGlobal, false);
            }

            foreach (var result in results)
                queryResultsRight.Add(result.Offset);
        }

        // Union removes offsets found in both files, and sorting puts the merged hits in file
        // order for next and previous.
        var allOffsets = queryResultsLeft.Union(queryResultsRight).OrderBy(o => o).ToList();

        foreach (var offset in allOffsets)
        {
            var inLeft = queryResultsLeft.Contains(offset);
            var inRight = queryResultsRight.Contains(offset);

            // IsLeftPanel is true for left and both entries; NavigateToResultGlobal uses it to
            // pick which panel to scroll.
            searchResultsGlobal.Add(new SearchResult
            {
                Offset = offset,
                Length = patternLength,
                FileId = inLeft && inRight ? "both" : inLeft ? "left" : "right",
                IsLeftPanel = inLeft
            });
        }

        // Selecting the first hit also scrolls to it, so a search that finds anything lands on its
        // first match.
        if (searchResultsGlobal.Any())
            NavigateToResultGlobal(0);
    }

    /// <summary>
    /// Makes one merged hit current. It clears both views' selections, selects the hit's bytes in
    /// each panel its tag names, and scrolls the left panel for left or both hits and the right
    /// panel for right-only hits. A hit of length 4 at 0x20 selects 0x20 to 0x23. The scroll is
    /// started without being awaited.
    /// </summary>
    private void NavigateToResultGlobal(int index)
    {
        if (index < 0 || index >= searchResultsGlobal.Count)
            return;

        currentSearchIndexGlobal = index;

        var result = searchResultsGlobal[index];

        // The tag decides the selection: "both" selects in both panels, while "left" or "right"
        // selects in one.
        var shouldSelectLeft = result.FileId == "left" || result.FileId == "both";
        var shouldSelectRight = result.FileId == "right" || result.FileId == "both";

        hexViewLeft?.ClearSelection();
        hexViewRight?.ClearSelection();

        if (shouldSelectLeft && fileIdLeft != null)
            hexViewLeft?.SetSelection(result.Offset, result.Offset + result.Length - 1);

        if (shouldSelectRight && fileIdRight != null)
            hexViewRight?.SetSelection(result.Offset, result.Offset + result.Length - 1);

        _ = ScrollToOffset(result.Offset, result.IsLeftPanel);
    }

    /// <summary>
    /// Wraps from the last hit to the first, so with 5 hits index 4 goes to 0.
    /// </summary>
    private void NextResultGlobal()
    {
        if (searchResultsGlobal.Count == 0)
            return;

        var newIndex = (currentSearchIndexGlobal + 1) % searchResultsGlobal.Count;
        NavigateToResultGlobal(newIndex);
    }

    /// <summary>
    /// Wraps backward, so index 0 of 5 goes to (0 - 1 + 5) % 5 = 4; adding the count keeps the
    /// modulo operand non-negative.
    /// </summary>
    private void PreviousResultGlobal()
    {
        if (searchResultsGlobal.Count == 0)
            return;

        var newIndex = (currentSearchIndexGlobal - 1 + searchResultsGlobal.Count) % searchResultsGlobal.Count;
        NavigateToResultGlobal(newIndex);
    }

    #endregion

    #region Per-Panel Search Methods

    private void SetSearchModeHexLeft() => SetSearchMode(true, "hex");
    private void SetSearchModeAsciiLeft() => SetSearchMode(true, "ascii");
    private void SetSearchModeHexRight() => SetSearchMode(false, "hex");
    private void SetSearchModeAsciiRight() => SetSearchMode(false, "ascii");

    /// <summary>
    /// Same as the combined mode switch but for one panel: its hits are dropped and its query is
    /// kept.
    /// </summary>
    private void SetSearchMode(bool isLeftPanel, string mode)
    {
        if (isLeftPanel)
        {
            searchModeLeft = mode;
            searchResultsLeft.Clear();
            searchExecutedLeft = false;
        }
        else
        {
            searchModeRight = mode;
            searchResultsRight.Clear();
            searchExecutedRight = false;
        }
    }

    /// <summary>
    /// Resets one panel's query, hits, index and executed flag.
    /// </summary>
    private void ClearSearch(bool isLeftPanel)
    {
        if (isLeftPanel)
        {
            searchQueryLeft = "";
            searchResultsLeft.Clear();
            currentSearchIndexLeft = 0;
            searchExecutedLeft = false;
        }
        else
        {
            searchQueryRight = "";
            searchResultsRight.Clear();
            currentSearchIndexRight = 0;
            searchExecutedRight = false;
        }
    }

    /// <summary>
    /// Enter in a panel's search box runs that panel's search.
    /// </summary>
    private void HandleSearchKeyDown(KeyboardEventArgs e, bool isLeftPanel)
    {
        if (e.Key == "Enter")
            ExecuteSearch(isLeftPanel);
    }

    /// <summary>
    /// Runs one panel's search over its own file and stores hits that carry the real file id and
    /// the panel side, then selects and scrolls to the first hit. The executed flag is set before
    /// the blank-query and missing-file checks, so those cases show the zero-results marker.
    /// </summary>
    private void ExecuteSearch(bool isLeftPanel)
    {
        var query = isLeftPanel ? searchQueryLeft : searchQueryRight;
        var mode = isLeftPanel ? searchModeLeft : searchModeRight;
        var fileId = isLeftPanel ? fileIdLeft : fileIdRight;

        if (isLeftPanel)
        {
            searchResultsLeft.Clear();
            currentSearchIndexLeft = 0;
            searchExecutedLeft = true;
        }
        else
        {
            searchResultsRight.Clear();
            currentSearchIndexRight = 0;
            searchExecutedRight = true;
        }

        if (string.IsNullOrWhiteSpace(query) || fileId == null)
            return;

        List<SearchResult> results;

        // Anything other than "hex" falls through to the ASCII search, which takes the query
        // string as it is, with no parsing.
        if (mode == "hex")
        {
            var hexBytes = ParseHexString(query);
            if (hexBytes == null || hexBytes.Length == 0)
                return;
            results = SearchInFile(fileId, hexBytes, isLeftPanel);
        }
        else
        {
            results = SearchInFileAscii(fileId, query, isLeftPanel);
        }

        if (isLeftPanel)
        {
            searchResultsLeft.AddRange(results);
            if (searchResultsLeft.Any())
                NavigateToResult(0, true);
        }
        else
        {
            searchResultsRight.AddRange(results);
            if (searchResultsRight.Any())
                NavigateToResult(0, false);
        }
    }

    #endregion

    #region Replace Methods

    /// <summary>
    /// Shows or hides the replacement field; hiding it also discards the typed replacement, so
    /// reopening starts empty.
    /// </summary>
    private void ToggleReplaceGlobal()
    {
        showReplaceGlobal = !showReplaceGlobal;
        if (!showReplaceGlobal) replaceValueGlobal = "";
    }

    /// <summary>
    /// Per-panel version of the replace toggle, with the same reset when the field is hidden.
    /// </summary>
    private void ToggleReplace(bool isLeftPanel)
    {
        if (isLeftPanel)
        {
            showReplaceLeft = !showReplaceLeft;
            if (!showReplaceLeft) replaceValueLeft = "";
        }
        else
        {
            showReplaceRight = !showReplaceRight;
            if (!showReplaceRight) replaceValueRight = "";
        }
    }

    /// <summary>
    /// Writes the replacement bytes at the current hit's offset in each file the hit is tagged for,
    /// stopping at each file's end, then recomputes differences. Unless the hit was the last, it
    /// moves to the next hit of the existing list without searching again. After the last hit it
    /// reruns the search, which rebuilds the list and returns to its first hit. A two-byte
    /// replacement for a four-byte hit changes only the first two bytes.
    /// </summary>
    private void ReplaceNextGlobal()
    {
        if (!searchResultsGlobal.Any()) return;
        
        var result = searchResultsGlobal[currentSearchIndexGlobal];
        
        var replaceBytes = GetReplaceBytes(replaceValueGlobal, searchModeGlobal);
        if (replaceBytes == null || replaceBytes.Length == 0) return;
        
        // The length test is evaluated per byte, so only offsets below the file length are
        // written; a 4-byte replacement at 0x7E of a 0x80-byte file writes two bytes.
        foreach (var fileId in FileIdsOf(result))
        for (int i = 0; i < replaceBytes.Length && result.Offset + i < hexService.GetFileLength(fileId); i++)
        {
            hexService.ChangeByte(fileId, result.Offset + i, replaceBytes[i], recordUndo: true);
        }
        
        if (fileIdLeft != null && fileIdRight != null)
            ComputeDifferences();
        
        // Steps forward only while a later hit exists; at the end the list is rebuilt by a new
        // search instead of wrapping around.
        if (currentSearchIndexGlobal < searchResultsGlobal.Count - 1)
            NextResultGlobal();
        else
            ExecuteSearchGlobal();
        
        StateHasChanged();
    }

    /// <summary>
    /// Writes the replacement at every merged hit in each tagged file, highest offset first, then
    /// recomputes differences and reruns the search so the list reflects the new bytes. Because the
    /// lower offset is written last, its replacement is the one left in any bytes that two hits
    /// share. With hits at 0 and 1 in AA AA AA and the replacement 11 22, the result is 11 22 22.
    /// </summary>
    private void ReplaceAllGlobal()
    {
        if (!searchResultsGlobal.Any()) return;
        
        var replaceBytes = GetReplaceBytes(replaceValueGlobal, searchModeGlobal);
        if (replaceBytes == null || replaceBytes.Length == 0) return;
        
        foreach (var result in searchResultsGlobal.OrderByDescending(r => r.Offset))
        foreach (var fileId in FileIdsOf(result))
        {
            
            for (int i = 0; i < replaceBytes.Length && result.Offset + i < hexService.GetFileLength(fileId); i++)
            {
                hexService.ChangeByte(fileId, result.Offset + i, replaceBytes[i], recordUndo: true);
            }
        }
        
        if (fileIdLeft != null && fileIdRight != null)
            ComputeDifferences();
        
        ExecuteSearchGlobal();
        StateHasChanged();
    }

    /// <summary>
    /// Per-panel replace of the current hit. It writes the replacement at the hit's offset up to
    /// the file end and recomputes differences, then steps to the next hit or, after the last one,
    /// searches the panel again, which rebuilds its list.
    /// </summary>
    private void ReplaceNext(bool isLeftPanel)
    {
        var results = isLeftPanel ? searchResultsLeft : searchResultsRight;
        var currentIndex = isLeftPanel ? currentSearchIndexLeft : currentSearchIndexRight;
        
        if (!results.Any()) return;
        var fileId = isLeftPanel ? fileIdLeft : fileIdRight;
        if (fileId == null) return;

        var replaceValue = isLeftPanel ? replaceValueLeft : replaceValueRight;
        var mode = isLeftPanel ? searchModeLeft : searchModeRight;
        var replaceBytes = GetReplaceBytes(replaceValue, mode);
        if (replaceBytes == null || replaceBytes.Length == 0) return;

        // currentIndex was read before any change, so the hit written is the one the counter
        // showed.
        var result = results[currentIndex];
        for (int i = 0; i < replaceBytes.Length && result.Offset + i < hexService.GetFileLength(fileId); i++)
        {
            hexService.ChangeByte(fileId, result.Offset + i, replaceBytes[i], recordUndo: true);
        }

        if (fileIdLeft != null && fileIdRight != null)
            ComputeDifferences();

        if (currentIndex < results.Count - 1)
            NextResult(isLeftPanel);
        else
            ExecuteSearch(isLeftPanel);

        StateHasChanged();
    }

    /// <summary>
    /// Replaces every hit in one panel's file from the highest offset down, so the lower offset
    /// wins where hits overlap, then refreshes differences and reruns the panel's search.
    /// </summary>
    private void ReplaceAll(bool isLeftPanel)
    {
        var results = isLeftPanel ? searchResultsLeft : searchResultsRight;
        var fileId = isLeftPanel ? fileIdLeft : fileIdRight;
        var replaceValue = isLeftPanel ? replaceValueLeft : replaceValueRight;
        var mode = isLeftPanel ? searchModeLeft : searchModeRight;
        
        if (!results.Any() || fileId == null) return;
        
        var replaceBytes = GetReplaceBytes(replaceValue, mode);
        if (replaceBytes == null || replaceBytes.Length == 0) return;

        var orderedResults = results.OrderByDescending(r => r.Offset).ToList();
        foreach (var result in orderedResults)
        {
            for (int i = 0; i < replaceBytes.Length && result.Offset + i < hexService.GetFileLength(fileId); i++)
            {
                hexService.ChangeByte(fileId, result.Offset + i, replaceBytes[i], recordUndo: true);
            }
        }

        if (fileIdLeft != null && fileIdRight != null)
            ComputeDifferences();
        
        ExecuteSearch(isLeftPanel);
        StateHasChanged();
    }

    /// <summary>
    /// The loaded files a combined hit is written to: a "both" hit goes to both panels.
    /// </summary>
    private IEnumerable<string> FileIdsOf(SearchResult result) =>
        new[] { result.FileId != "right" ? fileIdLeft : null, result.FileId != "left" ? fileIdRight : null }.OfType<string>();

    /// <summary>
    /// Converts the replacement text in the same mode as the search: hex text goes through
    /// ParseHexString, and anything else through Encoding.ASCII, which turns characters outside
    /// ASCII into '?' (0x3F). An empty value gives null, which every replace method treats as
    /// nothing to do.
    /// </summary>
    private byte[]? GetReplaceBytes(string replaceValue, string searchMode)
    {
        if (string.IsNullOrEmpty(replaceValue)) return null;

        if (searchMode == "hex")
        {
            return ParseHexString(replaceValue);
        }
        else
        {
            return System.Text.Encoding.ASCII.GetBytes(replaceValue);
        }
    }

    /// <summary>
    /// Turns user hex text into bytes. Separators are dropped, letters are upper-cased and any
    /// remaining non-hex characters are discarded, then digits are paired from the left. So "de:ad
    /// be" gives DE AD BE, and "1G2" becomes "12" and gives the single byte 0x12. An odd digit
    /// count or no digits at all returns null.
    /// </summary>
    private byte[]? ParseHexString(string hex)
    {
        hex = hex.Replace(" ", "").Replace("-", "").Replace(":", "").ToUpper();
        // After this filter only 0-9 and A-F remain, so Convert.ToByte below receives valid
        // two-digit hex.
        hex = new string(hex.Where(c => "0123456789ABCDEF".Contains(c)).ToArray());

        if (hex.Length == 0 || hex.Length % 2 != 0)
            return null;

        try
        {
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Checks every start position with a direct byte-by-byte comparison and returns every match,
    /// including overlapping ones: AA AA in AA AA AA matches at 0 and 1. Start positions run up to
    /// Data.Length minus the pattern length, so a pattern longer than the file finds nothing. The
    /// work grows with file length times pattern length.
    /// </summary>
    private List<SearchResult> SearchInFile(string fileId, byte[] pattern, bool isLeftPanel)
    {
        var results = new List<SearchResult>();
        var file = hexService.GetFile(fileId);
        if (file == null) return results;

        var data = file.Data;
        // The bound uses <= so a match ending exactly on the last byte is included; a 2-byte
        // pattern in a 10-byte file tries starts 0 through 8.
        for (int i = 0; i <= data.Length - pattern.Length; i++)
        {
            bool match = true;
            for (int j = 0; j < pattern.Length; j++)
            {
                // Byte values come through hexService, while Data supplies only the bound of the
                // scan.
                var byteToCheck = hexService.GetByteAt(fileId, i + j);
                if (byteToCheck != pattern[j])
                {
                    match = false;
                    break;
                }
            }

            if (match)
            {
                results.Add(new SearchResult
                {
                    Offset = i,
                    Length = pattern.Length,
                    FileId = fileId,
                    IsLeftPanel = isLeftPanel
                });
            }
        }

        return results;
    }

    /// <summary>
    /// Works like SearchInFile, but the pattern is text compared character by character with the
    /// file bytes. Each character is cast to byte, so only its low 8 bits are compared. A '.' in
    /// the pattern matches only bytes outside printable ASCII 32 to 126, so "A.B" matches 41 00 42
    /// but not 41 2E 42 or 41 43 42. Hits record the query's character count as their length.
    /// </summary>
    private List<SearchResult> SearchInFileAscii(string fileId, string pattern, bool isLeftPanel)
    {
        var results = new List<SearchResult>();
        var file = hexService.GetFile(fileId);
        if (file == null || string.IsNullOrEmpty(pattern)) return results;

        var data = file.Data;
        for (int i = 0; i <= data.Length - pattern.Length; i++)
        {
            bool match = true;
            for (int j = 0; j < pattern.Length; j++)
            {
                var byteToCheck = hexService.GetByteAt(fileId, i + j);
                var charToCheck = pattern[j];

                // A printable byte at a '.' position fails the match, and that includes a literal
                // dot byte 0x2E.
                if (charToCheck == '.')
                {
                    if (byteToCheck < 32 || byteToCheck > 126)
                        continue;
                    else
                    {
                        match = false;
                        break;
                    }
                }

                if (byteToCheck != (byte)charToCheck)
                {
                    match = false;
                    break;
                }
            }

            if (match)
            {
                results.Add(new SearchResult
                {
                    Offset = i,
                    Length = pattern.Length,
                    FileId = fileId,
                    IsLeftPanel = isLeftPanel
                });
            }
        }

        return results;
    }

    /// <summary>
    /// Makes one panel's hit current: it selects the hit's bytes in that panel's view and starts
    /// scrolling that panel to the hit's row without awaiting. The other panel's selection is not
    /// touched.
    /// </summary>
    private void NavigateToResult(int index, bool isLeftPanel)
    {
        var results = isLeftPanel ? searchResultsLeft : searchResultsRight;
        if (index < 0 || index >= results.Count) return;

        if (isLeftPanel)
            currentSearchIndexLeft = index;
        else
            currentSearchIndexRight = index;

        var result = results[index];

        if (isLeftPanel)
            hexViewLeft?.SetSelection(result.Offset, result.Offset + result.Length - 1);
        else
            hexViewRight?.SetSelection(result.Offset, result.Offset + result.Length - 1);

        _ = ScrollToOffset(result.Offset, isLeftPanel);
    }

    /// <summary>
    /// Converts a byte offset to a row at 16 bytes per row and asks the scrollHexToRow script to
    /// scroll one panel there; offset 0x123 (291) is row 18.
    /// </summary>
    private async Task ScrollToOffset(int offset, bool isLeftPanel)
    {
        var rowIndex = offset / 16;
        await JS.InvokeVoidAsync("scrollHexToRow", isLeftPanel, rowIndex);
    }

    /// <summary>
    /// Forward step that wraps from the last hit to the first.
    /// </summary>
    private void NextResult(bool isLeftPanel)
    {
        var results = isLeftPanel ? searchResultsLeft : searchResultsRight;
        var currentIndex = isLeftPanel ? currentSearchIndexLeft : currentSearchIndexRight;
        
        if (results.Count == 0) return;
        var newIndex = (currentIndex + 1) % results.Count;
        NavigateToResult(newIndex, isLeftPanel);
    }

    /// <summary>
    /// Backward step; adding the count before the modulo makes index 0 wrap to the last hit.
    /// </summary>
    private void PreviousResult(bool isLeftPanel)
    {
        var results = isLeftPanel ? searchResultsLeft : searchResultsRight;
        var currentIndex = isLeftPanel ? currentSearchIndexLeft : currentSearchIndexRight;
        
        if (results.Count == 0) return;
        var newIndex = (currentIndex - 1 + results.Count) % results.Count;
        NavigateToResult(newIndex, isLeftPanel);
    }

    #endregion

    #region Rendering

    /// <summary>
    /// Tracks drag-over state per panel for the dropzone's class; dragleave and drop both clear it.
    /// </summary>
    private void SetDragging(bool isLeftPanel, bool value)
    {
        if (isLeftPanel)
            isDraggingLeft = value;
        else
            isDraggingRight = value;
    }

    /// <summary>
    /// Builds the page by hand: the editor box with the loading overlay, the search bar or toolbar
    /// once any file is loaded, and the two panel slots, followed by the checksum drawer and
    /// whichever modals are open, which are siblings of the editor rather than inside it. Sequence
    /// numbers are fixed per source position, and the helper methods use ranges that do not
    /// overlap, which the renderer relies on to match elements between renders. A new element needs
    /// a number that no other position uses.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "disable-text-selection columnMain");
        builder.OpenComponent<Logo>(2);
        builder.CloseComponent();
        builder.AddMarkupContent(3, " ");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "hexEditorBox");
        if (load)
        {
            // Shown while HandleFileSelected reads a file.
            builder.AddMarkupContent(6, "<div class=\"load\">Loading...</div>");
        }
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "hexEditorContent");

        // With no file in either panel, neither bar is rendered and only the two dropzones appear.
        if (fileIdLeft != null || fileIdRight != null)
        {
            // Combined mode shows the shared search bar; separate mode shows the toolbar here and
            // a search bar inside each panel.
            if (searchCombinedMode)
                RenderGlobalSearchBar(builder);
            else
                RenderToolbar(builder);
        }

        // Container for both panel slots, each filled by RenderFileSlot.
        builder.OpenElement(173, "div");
        builder.AddAttribute(174, "class", "hex-views-container");
        builder.OpenElement(175, "div");
        builder.AddAttribute(176, "class", "hex-view-slot");
        RenderFileSlot(builder, true);
        builder.CloseElement();
        builder.AddMarkupContent(352, " ");
        builder.OpenElement(353, "div");
        builder.AddAttribute(354, "class", "hex-view-slot");
        RenderFileSlot(builder, false);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        // This closes the root div opened first; the drawer and modals below are added after it at
        // the top level.
        builder.CloseElement();

        builder.AddMarkupContent(530, " ");
        RenderChecksumDrawer(builder);

        if (showClearConfirmation)
        {
            builder.OpenElement(654, "div");
            builder.AddAttribute(655, "class", "modal-overlay");
            // Clicking the dimmed overlay cancels; the stop-propagation on the inner box keeps
            // clicks inside the dialog from reaching this handler.
            builder.AddAttribute(656, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideClearConfirmation));
            builder.OpenElement(657, "div");
            builder.AddAttribute(658, "class", "modal-content");
            builder.AddEventStopPropagationAttribute(659, "onclick", true);
            builder.AddMarkupContent(660, "<div class=\"modal-header\"><i class=\"fa fa-exclamation-triangle\"></i> Confirm Clear</div> ");
            builder.OpenElement(661, "div");
            builder.AddAttribute(662, "class", "modal-body");
            builder.OpenElement(663, "p");
            builder.AddContent(664, "Are you sure you want to clear the ");
            builder.AddContent(665, clearLeftPanel ? "left" : "right");
            builder.AddContent(666, " panel?");
            builder.CloseElement();
            builder.AddMarkupContent(667, " ");
            builder.AddMarkupContent(668, "<p class=\"warning-text\">This will remove the loaded file and all modifications.</p>");
            builder.CloseElement();
            builder.AddMarkupContent(669, " ");
            builder.OpenElement(670, "div");
            builder.AddAttribute(671, "class", "modal-footer");
            builder.OpenElement(672, "button");
            builder.AddAttribute(673, "class", "secondaryButton");
            builder.AddAttribute(674, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideClearConfirmation));
            builder.AddMarkupContent(675, "<i class=\"fa fa-times\"></i> Cancel");
            builder.CloseElement();
            builder.AddMarkupContent(676, " ");
            builder.OpenElement(677, "button");
            builder.AddAttribute(678, "class", "primaryButton");
            builder.AddAttribute(679, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmClear));
            builder.AddMarkupContent(680, "<i class=\"fa fa-trash\"></i> Clear");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        if (showGoToOffset)
        {
            builder.OpenElement(681, "div");
            builder.AddAttribute(682, "class", "modal-overlay");
            builder.AddAttribute(683, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideGoToOffset));
            builder.OpenElement(684, "div");
            builder.AddAttribute(685, "class", "modal-content goto-modal");
            builder.AddEventStopPropagationAttribute(686, "onclick", true);
            builder.AddMarkupContent(687, "<div class=\"modal-header\"><i class=\"fa fa-arrow-right\"></i> Go to Offset</div> ");
            builder.OpenElement(688, "div");
            builder.AddAttribute(689, "class", "modal-body");
            builder.AddMarkupContent(690, "<p>Enter offset in hexadecimal (e.g. 1A3F or 0x1A3F):</p> ");
            builder.OpenElement(691, "div");
            builder.AddAttribute(692, "class", "goto-input-wrapper");
            builder.AddMarkupContent(693, "<span class=\"hex-prefix\">0x</span> ");
            builder.OpenElement(694, "input");
            builder.AddAttribute(695, "type", "text");
            builder.AddAttribute(696, "class", "goto-input");
            builder.AddAttribute(697, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleGoToOffsetKeyDown));
            builder.AddAttribute(698, "placeholder", "00000000");
            builder.AddAttribute(699, "autofocus");
            builder.AddAttribute(700, "value", BindConverter.FormatValue(goToOffsetValue));
            // Bound on oninput, so the Go button's disabled state and the Enter handler see the
            // text as typed rather than only after the input loses focus.
            builder.AddAttribute(701, "oninput", EventCallback.Factory.CreateBinder(this, value => goToOffsetValue = value, goToOffsetValue));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            if (goToOffsetError != null)
            {
                builder.OpenElement(702, "p");
                builder.AddAttribute(703, "class", "error-text");
                builder.AddContent(704, goToOffsetError);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(705, " ");
            builder.OpenElement(706, "div");
            builder.AddAttribute(707, "class", "modal-footer");
            builder.OpenElement(708, "button");
            builder.AddAttribute(709, "class", "secondaryButton");
            builder.AddAttribute(710, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideGoToOffset));
            builder.AddMarkupContent(711, "<i class=\"fa fa-times\"></i> Cancel");
            builder.CloseElement();
            builder.AddMarkupContent(712, " ");
            builder.OpenElement(713, "button");
            builder.AddAttribute(714, "class", "primaryButton");
            builder.AddAttribute(715, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExecuteGoToOffset));
            // Disabled while the input is blank; ExecuteGoToOffset still reports text that is not
            // hex.
            builder.AddAttribute(716, "disabled", string.IsNullOrWhiteSpace(goToOffsetValue));
            builder.AddMarkupContent(717, "<i class=\"fa fa-arrow-right\"></i> Go");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Lays out the combined search controls, and state decides which parts appear: the clear
    /// button needs a non-empty query, the replacement field needs showReplaceGlobal, navigation
    /// needs a non-empty hit list, "No results" needs an executed search that found none, and the
    /// replace buttons need both replace open and hits present.
    /// </summary>
    private void RenderGlobalSearchBar(RenderTreeBuilder builder)
    {
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "global-search-bar " + (showReplaceGlobal ? "with-replace" : ""));

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "search-mode-toggle");
        builder.OpenElement(13, "button");
        builder.AddAttribute(14, "class", "mode-btn " + (searchModeGlobal == "hex" ? "active" : ""));
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SetSearchModeHexGlobal));
        builder.AddMarkupContent(16, "<i class=\"fa fa-hashtag\"></i> Hex");
        builder.CloseElement();
        builder.AddMarkupContent(17, " ");
        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "class", "mode-btn " + (searchModeGlobal == "ascii" ? "active" : ""));
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SetSearchModeAsciiGlobal));
        builder.AddMarkupContent(21, "<i class=\"fa fa-font\"></i> ASCII");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(22, " ");

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "search-replace-inputs");
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "search-input-wrapper");
        builder.OpenElement(27, "input");
        builder.AddAttribute(28, "type", "text");
        builder.AddAttribute(29, "class", "search-input");
        // The placeholder advertises '.' for ASCII mode; the rule that character actually follows
        // is in SearchInFileAscii.
        builder.AddAttribute(30, "placeholder", searchModeGlobal == "hex" ? "Search hex..." : "Search ASCII (. = any)...");
        builder.AddAttribute(31, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleSearchKeyDownGlobal));
        builder.AddAttribute(32, "value", BindConverter.FormatValue(searchQueryGlobal));
        // Each keystroke updates searchQueryGlobal, which the search button's disabled state and
        // the Enter handler read.
        builder.AddAttribute(33, "oninput", EventCallback.Factory.CreateBinder(this, value => searchQueryGlobal = value, searchQueryGlobal));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        if (!string.IsNullOrEmpty(searchQueryGlobal))
        {
            builder.OpenElement(34, "button");
            builder.AddAttribute(35, "class", "clear-search");
            builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearSearchGlobal));
            builder.AddMarkupContent(37, "<i class=\"fa fa-times\"></i>");
            builder.CloseElement();
        }
        builder.CloseElement();
        if (showReplaceGlobal)
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "replace-input-wrapper");
            builder.OpenElement(40, "input");
            builder.AddAttribute(41, "type", "text");
            builder.AddAttribute(42, "class", "search-input");
            builder.AddAttribute(43, "placeholder", searchModeGlobal == "hex" ? "Replace with hex..." : "Replace with ASCII...");
            builder.AddAttribute(44, "value", BindConverter.FormatValue(replaceValueGlobal));
            builder.AddAttribute(45, "oninput", EventCallback.Factory.CreateBinder(this, value => replaceValueGlobal = value, replaceValueGlobal));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(46, " ");

        builder.OpenElement(47, "button");
        builder.AddAttribute(48, "class", "search-btn");
        builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExecuteSearchGlobal));
        builder.AddAttribute(50, "disabled", string.IsNullOrWhiteSpace(searchQueryGlobal));
        builder.AddMarkupContent(51, "<i class=\"fa fa-search\"></i>");
        builder.CloseElement();

        if (searchResultsGlobal.Any())
        {
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "search-results-nav");
            builder.OpenElement(54, "span");
            builder.AddAttribute(55, "class", "results-count");
            // The counter shows the one-based position, such as 1 / 3 for the first of three hits.
            builder.AddContent(56, currentSearchIndexGlobal + 1);
            builder.AddContent(57, " / ");
            builder.AddContent(58, searchResultsGlobal.Count);
            builder.CloseElement();
            builder.AddMarkupContent(59, " ");
            builder.OpenElement(60, "button");
            builder.AddAttribute(61, "class", "nav-btn");
            builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PreviousResultGlobal));
            // The navigation buttons are disabled with a single hit, where wrapping would land on
            // the same hit.
            builder.AddAttribute(63, "disabled", searchResultsGlobal.Count <= 1);
            builder.AddMarkupContent(64, "<i class=\"fa fa-chevron-up\"></i>");
            builder.CloseElement();
            builder.AddMarkupContent(65, " ");
            builder.OpenElement(66, "button");
            builder.AddAttribute(67, "class", "nav-btn");
            builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextResultGlobal));
            builder.AddAttribute(69, "disabled", searchResultsGlobal.Count <= 1);
            builder.AddMarkupContent(70, "<i class=\"fa fa-chevron-down\"></i>");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (searchExecutedGlobal)
        {
            builder.AddMarkupContent(71, "<span class=\"no-results\">No results</span>");
        }

        if (showReplaceGlobal && searchResultsGlobal.Any())
        {
            builder.OpenElement(72, "div");
            builder.AddAttribute(73, "class", "replace-actions");
            builder.OpenElement(74, "button");
            builder.AddAttribute(75, "class", "replace-btn");
            builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReplaceNextGlobal));
            // Disabled only for a blank replacement; text that parses to no bytes is turned away
            // later by the replace methods.
            builder.AddAttribute(77, "disabled", string.IsNullOrWhiteSpace(replaceValueGlobal));
            builder.AddAttribute(78, "title", "Replace current");
            builder.AddMarkupContent(79, "<i class=\"fa fa-check\"></i>");
            builder.CloseElement();
            builder.AddMarkupContent(80, " ");
            builder.OpenElement(81, "button");
            builder.AddAttribute(82, "class", "replace-btn replace-all");
            builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReplaceAllGlobal));
            builder.AddAttribute(84, "disabled", string.IsNullOrWhiteSpace(replaceValueGlobal));
            builder.AddAttribute(85, "title", "Replace all");
            builder.AddMarkupContent(86, "<i class=\"fa fa-check-double\"></i>");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(87, "button");
        builder.AddAttribute(88, "class", "search-mode-switch " + (showReplaceGlobal ? "active" : ""));
        builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleReplaceGlobal));
        builder.AddAttribute(90, "title", "Toggle replace");
        builder.AddMarkupContent(91, "<i class=\"fa fa-exchange-alt\"></i>");
        builder.CloseElement();
        builder.AddMarkupContent(92, " ");
        builder.OpenElement(93, "button");
        builder.AddAttribute(94, "class", "search-mode-switch");
        builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowGoToOffset));
        builder.AddAttribute(96, "title", "Go to offset");
        builder.AddMarkupContent(97, "<i class=\"fa fa-arrow-right\"></i>");
        builder.CloseElement();
        builder.AddMarkupContent(98, " ");
        builder.OpenElement(99, "button");
        builder.AddAttribute(100, "class", "search-mode-switch");
        builder.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleSearchCombinedMode));
        builder.AddAttribute(102, "title", "Switch to separate search");
        builder.AddMarkupContent(103, "<i class=\"fa fa-columns\"></i>");
        builder.CloseElement();

        // The diff indicator sits at the end of the search bar in combined mode and at the start
        // of the toolbar in separate mode.
        if (fileIdLeft != null && fileIdRight != null)
        {
            RenderDiffIndicator(builder);
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Toolbar for separate-search mode: the diff indicator when both files are loaded, a button
    /// back to combined search, and the go-to-offset button.
    /// </summary>
    private void RenderToolbar(RenderTreeBuilder builder)
    {
        builder.OpenElement(132, "div");
        builder.AddAttribute(133, "class", "toolbar-bar");

        if (fileIdLeft != null && fileIdRight != null)
        {
            RenderDiffIndicator(builder);
        }

        builder.OpenElement(162, "button");
        builder.AddAttribute(163, "class", "toolbar-btn");
        builder.AddAttribute(164, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleSearchCombinedMode));
        builder.AddAttribute(165, "title", "Search in files");
        builder.AddMarkupContent(166, "<i class=\"fa fa-search\"></i> Search");
        builder.CloseElement();
        builder.AddMarkupContent(167, " ");
        builder.OpenElement(168, "button");
        builder.AddAttribute(169, "class", "toolbar-btn");
        builder.AddAttribute(170, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowGoToOffset));
        builder.AddAttribute(171, "title", "Go to offset");
        builder.AddMarkupContent(172, "<i class=\"fa fa-arrow-right\"></i> Go to");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Shows the number of differing bytes, not of batches, with previous and next buttons and a
    /// batch position such as 2/5; when the files match it shows OK. The byte count includes the
    /// extra tail of the longer file.
    /// </summary>
    private void RenderDiffIndicator(RenderTreeBuilder builder)
    {
        builder.OpenElement(104, "div");
        builder.AddAttribute(105, "class", "diff-indicator " + (differenceList.Any() ? "has-diffs" : "no-diffs"));
        if (differenceList.Any())
        {
            builder.AddMarkupContent(106, "<i class=\"fa fa-exclamation-triangle\"></i> ");
            builder.OpenElement(107, "span");
            builder.AddAttribute(108, "class", "diff-count");
            builder.AddContent(109, differenceList.Count);
            builder.CloseElement();
            builder.AddMarkupContent(110, " ");
            builder.OpenElement(111, "button");
            builder.AddAttribute(112, "class", "nav-btn");
            builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PrevDiffBatch));
            builder.AddAttribute(114, "disabled", diffBatchCount <= 1);
            builder.AddAttribute(115, "title", "Previous diff batch");
            builder.AddMarkupContent(116, "<i class=\"fa fa-chevron-up\"></i>");
            builder.CloseElement();
            builder.AddMarkupContent(117, " ");
            builder.OpenElement(118, "span");
            builder.AddAttribute(119, "class", "batch-pos");
            builder.AddContent(120, currentDiffBatch + 1);
            builder.AddContent(121, "/");
            builder.AddContent(122, diffBatchCount);
            builder.CloseElement();
            builder.AddMarkupContent(123, " ");
            builder.OpenElement(124, "button");
            builder.AddAttribute(125, "class", "nav-btn");
            builder.AddAttribute(126, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextDiffBatch));
            builder.AddAttribute(127, "disabled", diffBatchCount <= 1);
            builder.AddAttribute(128, "title", "Next diff batch");
            builder.AddMarkupContent(129, "<i class=\"fa fa-chevron-down\"></i>");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(130, "<i class=\"fa fa-check-circle\"></i> ");
            builder.AddMarkupContent(131, "<span>OK</span>");
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Renders one panel. With rows and a file id it draws a header with the name, size,
    /// modification count, undo and redo counts and the action buttons, then the panel search bar
    /// in separate mode, then the HexView; otherwise it draws a dropzone holding an InputFile.
    /// Every lambda captures isLeftPanel, so each button acts on its own panel.
    /// </summary>
    private void RenderFileSlot(RenderTreeBuilder builder, bool isLeftPanel)
    {
        var fileId = isLeftPanel ? fileIdLeft : fileIdRight;
        var rows = isLeftPanel ? hexRowsLeft : hexRowsRight;

        if (rows.Any() && fileId != null)
        {
            var fileName = isLeftPanel ? currentFileNameLeft : currentFileNameRight;
            var fileSize = isLeftPanel ? fileSizeLeft : fileSizeRight;

            builder.OpenElement(177, "div");
            builder.AddAttribute(178, "class", "hex-panel");
            builder.OpenElement(179, "div");
            builder.AddAttribute(180, "class", "hex-panel-header");

            builder.OpenElement(181, "div");
            builder.AddAttribute(182, "class", "file-info");
            builder.OpenElement(183, "span");
            builder.AddAttribute(184, "class", "filename");
            builder.AddAttribute(185, "title", fileName);
            // Names longer than 30 characters are cut to 30 plus "...", and the full name stays in
            // the title tooltip.
            builder.AddContent(186, fileName.Length > 30 ? fileName.Substring(0, 30) + "..." : fileName);
            builder.CloseElement();
            builder.AddMarkupContent(187, " ");
            builder.OpenElement(188, "span");
            builder.AddAttribute(189, "class", "filesize");
            builder.AddContent(190, FormatFileSize(fileSize));
            builder.CloseElement();
            // The count comes from hexService on every render, so it follows edits, undo and redo
            // without extra state here.
            if (hexService.GetModificationCount(fileId) > 0)
            {
                builder.OpenElement(191, "span");
                builder.AddAttribute(192, "class", "modifications-badge");
                builder.AddContent(193, hexService.GetModificationCount(fileId));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(194, " ");

            builder.OpenElement(195, "div");
            builder.AddAttribute(196, "class", "panel-actions");
            builder.OpenElement(197, "button");
            builder.AddAttribute(198, "class", "icon-btn undo-btn");
            // Enabled from hexService.CanUndo on each render; the count badge appears only when
            // GetUndoCount is above zero.
            builder.AddAttribute(199, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PerformUndo(isLeftPanel)));
            builder.AddAttribute(200, "disabled", !hexService.CanUndo(fileId));
            builder.AddAttribute(201, "title", "Undo (Ctrl+Z)");
            builder.AddMarkupContent(202, "<i class=\"fa fa-undo\"></i>");
            if (hexService.GetUndoCount(fileId) > 0)
            {
                builder.OpenElement(203, "span");
                builder.AddAttribute(204, "class", "action-count");
                builder.AddContent(205, hexService.GetUndoCount(fileId));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(206, " ");
            builder.OpenElement(207, "button");
            builder.AddAttribute(208, "class", "icon-btn redo-btn");
            builder.AddAttribute(209, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PerformRedo(isLeftPanel)));
            builder.AddAttribute(210, "disabled", !hexService.CanRedo(fileId));
            builder.AddAttribute(211, "title", "Redo (Ctrl+Y)");
            builder.AddMarkupContent(212, "<i class=\"fa fa-redo\"></i>");
            if (hexService.GetRedoCount(fileId) > 0)
            {
                builder.OpenElement(213, "span");
                builder.AddAttribute(214, "class", "action-count");
                builder.AddContent(215, hexService.GetRedoCount(fileId));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(216, " <span class=\"action-divider\"></span> ");
            builder.OpenElement(217, "button");
            builder.AddAttribute(218, "class", "icon-btn");
            builder.AddAttribute(219, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CopySelection(isLeftPanel)));
            builder.AddAttribute(220, "title", "Copy (Ctrl+C)");
            builder.AddMarkupContent(221, "<i class=\"fa fa-copy\"></i>");
            builder.CloseElement();
            builder.AddMarkupContent(222, " ");
            builder.OpenElement(223, "button");
            builder.AddAttribute(224, "class", "icon-btn");
            builder.AddAttribute(225, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PasteToSelection(isLeftPanel)));
            builder.AddAttribute(226, "title", "Paste (Ctrl+V)");
            builder.AddMarkupContent(227, "<i class=\"fa fa-paste\"></i>");
            builder.CloseElement();
            builder.AddMarkupContent(228, " <span class=\"action-divider\"></span> ");
            builder.OpenElement(229, "button");
            builder.AddAttribute(230, "class", "icon-btn swap-btn");
            builder.AddAttribute(231, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwapEntireFile(isLeftPanel)));
            builder.AddAttribute(232, "title", "Swap byte pairs (93Cxx EEPROM)");
            builder.AddMarkupContent(233, "<i class=\"fa fa-sync-alt\"></i>");
            builder.CloseElement();
            builder.AddMarkupContent(234, " ");
            builder.OpenElement(235, "button");
            builder.AddAttribute(236, "class", "icon-btn");
            builder.AddAttribute(237, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DownloadFile(isLeftPanel)));
            builder.AddAttribute(238, "title", "Download file");
            builder.AddMarkupContent(239, "<i class=\"fa fa-download\"></i>");
            builder.CloseElement();
            builder.AddMarkupContent(240, " <span class=\"action-divider\"></span> ");
            builder.OpenElement(241, "button");
            builder.AddAttribute(242, "class", "icon-btn close-btn");
            builder.AddAttribute(243, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowClearConfirmation(isLeftPanel)));
            builder.AddAttribute(244, "title", "Close file");
            builder.AddMarkupContent(245, "<i class=\"fa fa-times\"></i>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            if (!searchCombinedMode)
            {
                RenderPanelSearchBar(builder, isLeftPanel);
            }

            builder.OpenComponent<HexView>(329);
            builder.AddComponentParameter(330, "Rows", rows);
            builder.AddComponentParameter(331, "FileId", fileId);
            builder.AddComponentParameter(332, "DifferenceOffsets", differenceOffsets);
            // Both views get the same diff set, active batch and pulse flag, so a batch is
            // highlighted in both panels at once.
            builder.AddComponentParameter(333, "ActiveDiffBatch", GetActiveDiffBatch());
            builder.AddComponentParameter(334, "DiffBatchPulse", diffBatchPulse);
            // Wraps the selection callback with the panel side, so the shared selection records
            // which file it came from.
            builder.AddComponentParameter(335, "OnSelectionChanged", EventCallback.Factory.Create<(int Start, int End)?>(this, selection => OnSelectionChanged(selection, isLeftPanel)));
            builder.AddComponentParameter(336, "OnByteChanged", EventCallback.Factory.Create(this, OnByteChangedHandler));
            // Fills hexViewLeft or hexViewRight, which the selection, search and shortcut methods
            // call into.
            builder.AddComponentReferenceCapture(337, value =>
            {
                if (isLeftPanel)
                    hexViewLeft = (HexView)value;
                else
                    hexViewRight = (HexView)value;
            });
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            var isDragging = isLeftPanel ? isDraggingLeft : isDraggingRight;

            builder.OpenElement(338, "div");
            builder.AddAttribute(339, "class", "file-dropzone " + (isDragging ? "drag-over" : ""));
            builder.AddAttribute(340, "ondragenter", EventCallback.Factory.Create<DragEventArgs>(this, () => SetDragging(isLeftPanel, true)));
            builder.AddAttribute(341, "ondragleave", EventCallback.Factory.Create<DragEventArgs>(this, () => SetDragging(isLeftPanel, false)));
            // dragover must have its default prevented for the element to accept a drop, and
            // preventing drop's default keeps the browser from opening the file itself.
            builder.AddEventPreventDefaultAttribute(342, "ondragover", true);
            builder.AddAttribute(343, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => SetDragging(isLeftPanel, false)));
            builder.AddEventPreventDefaultAttribute(344, "ondrop", true);
            builder.AddElementReferenceCapture(345, value =>
            {
                if (isLeftPanel)
                    dropzoneLeftRef = value;
                else
                    dropzoneRightRef = value;
            });
            builder.AddMarkupContent(346, "<div class=\"dropzone-content\"><i class=\"fa fa-plus\"></i> <span class=\"dropzone-title\">Drop file here</span> <span class=\"dropzone-subtitle\">or click to browse</span></div> ");
            builder.OpenComponent<InputFile>(347);
            // The InputFile's change event loads into this slot's panel; its element is the one
            // OnAfterRenderAsync passes to initDropZone alongside the dropzone div.
            builder.AddComponentParameter(348, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, e => HandleFileSelected(e, isLeftPanel)));
            builder.AddComponentParameter(349, "accept", ".bin,.hex,.fw,*");
            builder.AddComponentParameter(350, "class", "dropzone-input");
            // Captured so that OnAfterRenderAsync can read its Element.
            builder.AddComponentReferenceCapture(351, value =>
            {
                if (isLeftPanel)
                    inputFileLeftRef = (InputFile)value;
                else
                    inputFileRightRef = (InputFile)value;
            });
            builder.CloseComponent();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Offers the same controls as the combined bar but reads and writes one panel's search fields.
    /// Values are copied into locals at render time, while input bindings and buttons write back to
    /// that panel's own fields through isLeftPanel.
    /// </summary>
    private void RenderPanelSearchBar(RenderTreeBuilder builder, bool isLeftPanel)
    {
        var searchMode = isLeftPanel ? searchModeLeft : searchModeRight;
        var searchQuery = isLeftPanel ? searchQueryLeft : searchQueryRight;
        var replaceValue = isLeftPanel ? replaceValueLeft : replaceValueRight;
        var showReplace = isLeftPanel ? showReplaceLeft : showReplaceRight;
        var results = isLeftPanel ? searchResultsLeft : searchResultsRight;
        var currentIndex = isLeftPanel ? currentSearchIndexLeft : currentSearchIndexRight;
        var searchExecuted = isLeftPanel ? searchExecutedLeft : searchExecutedRight;
        // Method groups are picked per side so the mode buttons call the parameterless left or
        // right setter.
        Action setModeHex = isLeftPanel ? SetSearchModeHexLeft : SetSearchModeHexRight;
        Action setModeAscii = isLeftPanel ? SetSearchModeAsciiLeft : SetSearchModeAsciiRight;

        builder.OpenElement(246, "div");
        builder.AddAttribute(247, "class", "panel-search-bar " + (showReplace ? "with-replace" : ""));

        builder.OpenElement(248, "div");
        builder.AddAttribute(249, "class", "search-mode-toggle");
        builder.OpenElement(250, "button");
        builder.AddAttribute(251, "class", "mode-btn " + (searchMode == "hex" ? "active" : ""));
        builder.AddAttribute(252, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, setModeHex));
        builder.AddMarkupContent(253, "<i class=\"fa fa-hashtag\"></i>");
        builder.CloseElement();
        builder.AddMarkupContent(254, " ");
        builder.OpenElement(255, "button");
        builder.AddAttribute(256, "class", "mode-btn " + (searchMode == "ascii" ? "active" : ""));
        builder.AddAttribute(257, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, setModeAscii));
        builder.AddMarkupContent(258, "<i class=\"fa fa-font\"></i>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(259, " ");

        builder.OpenElement(260, "div");
        builder.AddAttribute(261, "class", "search-replace-inputs");
        builder.OpenElement(262, "div");
        builder.AddAttribute(263, "class", "search-input-wrapper");
        builder.OpenElement(264, "input");
        builder.AddAttribute(265, "type", "text");
        builder.AddAttribute(266, "class", "search-input");
        builder.AddAttribute(267, "placeholder", searchMode == "hex" ? "Hex..." : "ASCII (. = any)");
        builder.AddAttribute(268, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => HandleSearchKeyDown(e, isLeftPanel)));
        builder.AddAttribute(269, "value", BindConverter.FormatValue(searchQuery));
        builder.AddAttribute(270, "oninput", EventCallback.Factory.CreateBinder(this, value =>
        {
            if (isLeftPanel)
                searchQueryLeft = value;
            else
                searchQueryRight = value;
        }, searchQuery));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        if (!string.IsNullOrEmpty(searchQuery))
        {
            builder.OpenElement(271, "button");
            builder.AddAttribute(272, "class", "clear-search");
            builder.AddAttribute(273, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ClearSearch(isLeftPanel)));
            builder.AddMarkupContent(274, "<i class=\"fa fa-times\"></i>");
            builder.CloseElement();
        }
        builder.CloseElement();
        if (showReplace)
        {
            builder.OpenElement(275, "div");
            builder.AddAttribute(276, "class", "replace-input-wrapper");
            builder.OpenElement(277, "input");
            builder.AddAttribute(278, "type", "text");
            builder.AddAttribute(279, "class", "search-input");
            builder.AddAttribute(280, "placeholder", searchMode == "hex" ? "Replace hex..." : "Replace ASCII...");
            builder.AddAttribute(281, "value", BindConverter.FormatValue(replaceValue));
            builder.AddAttribute(282, "oninput", EventCallback.Factory.CreateBinder(this, value =>
            {
                if (isLeftPanel)
                    replaceValueLeft = value;
                else
                    replaceValueRight = value;
            }, replaceValue));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(283, " ");

        builder.OpenElement(284, "button");
        builder.AddAttribute(285, "class", "search-btn");
        builder.AddAttribute(286, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExecuteSearch(isLeftPanel)));
        builder.AddAttribute(287, "disabled", string.IsNullOrWhiteSpace(searchQuery));
        builder.AddMarkupContent(288, "<i class=\"fa fa-search\"></i>");
        builder.CloseElement();

        if (results.Any())
        {
            builder.OpenElement(289, "div");
            builder.AddAttribute(290, "class", "search-results-nav");
            builder.OpenElement(291, "span");
            builder.AddAttribute(292, "class", "results-count");
            builder.AddContent(293, currentIndex + 1);
            builder.AddContent(294, "/");
            builder.AddContent(295, results.Count);
            builder.CloseElement();
            builder.AddMarkupContent(296, " ");
            builder.OpenElement(297, "button");
            builder.AddAttribute(298, "class", "nav-btn");
            builder.AddAttribute(299, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PreviousResult(isLeftPanel)));
            builder.AddAttribute(300, "disabled", results.Count <= 1);
            builder.AddMarkupContent(301, "<i class=\"fa fa-chevron-up\"></i>");
            builder.CloseElement();
            builder.AddMarkupContent(302, " ");
            builder.OpenElement(303, "button");
            builder.AddAttribute(304, "class", "nav-btn");
            builder.AddAttribute(305, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NextResult(isLeftPanel)));
            builder.AddAttribute(306, "disabled", results.Count <= 1);
            builder.AddMarkupContent(307, "<i class=\"fa fa-chevron-down\"></i>");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (searchExecuted)
        {
            // Panels show a bare 0 instead of the combined bar's "No results" text.
            builder.AddMarkupContent(308, "<span class=\"no-results\">0</span>");
        }

        if (showReplace && results.Any())
        {
            builder.OpenElement(309, "div");
            builder.AddAttribute(310, "class", "replace-actions");
            builder.OpenElement(311, "button");
            builder.AddAttribute(312, "class", "replace-btn");
            builder.AddAttribute(313, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ReplaceNext(isLeftPanel)));
            builder.AddAttribute(314, "disabled", string.IsNullOrWhiteSpace(replaceValue));
            builder.AddAttribute(315, "title", "Replace");
            builder.AddMarkupContent(316, "<i class=\"fa fa-check\"></i>");
            builder.CloseElement();
            builder.AddMarkupContent(317, " ");
            builder.OpenElement(318, "button");
            builder.AddAttribute(319, "class", "replace-btn replace-all");
            builder.AddAttribute(320, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ReplaceAll(isLeftPanel)));
            builder.AddAttribute(321, "disabled", string.IsNullOrWhiteSpace(replaceValue));
            builder.AddAttribute(322, "title", "Replace all");
            builder.AddMarkupContent(323, "<i class=\"fa fa-check-double\"></i>");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(324, "button");
        builder.AddAttribute(325, "class", "search-mode-switch " + (showReplace ? "active" : ""));
        builder.AddAttribute(326, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleReplace(isLeftPanel)));
        builder.AddAttribute(327, "title", "Toggle replace");
        builder.AddMarkupContent(328, "<i class=\"fa fa-exchange-alt\"></i>");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Renders the checksum drawer: a header with the editable range, arrow buttons that nudge
    /// start and end, the byte count, Clear and the expand chevron, plus a grid comparing each
    /// algorithm's result for the left and right file. It stays in the render tree but is styled
    /// hidden while no range is selected, and its open class follows isDrawerOpen.
    /// </summary>
    private void RenderChecksumDrawer(RenderTreeBuilder builder)
    {
        builder.OpenElement(531, "div");
        builder.AddAttribute(532, "class", "checksum-drawer " + (isDrawerOpen ? "open" : ""));
        builder.AddAttribute(533, "style", !currentSelection.HasValue ? "display: none;" : "");

        builder.OpenElement(534, "div");
        builder.AddAttribute(535, "class", "drawer-header");
        builder.AddAttribute(536, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDrawer));
        builder.OpenElement(537, "div");
        builder.AddAttribute(538, "class", "drawer-title");
        builder.AddMarkupContent(539, "<i class=\"fa fa-calculator\"></i> ");
        builder.AddMarkupContent(540, "<span>Checksums</span> ");
        builder.OpenElement(541, "div");
        builder.AddAttribute(542, "class", "drawer-range-controls");
        // Stop-propagation keeps clicks on the range controls from toggling the drawer through the
        // header's handler.
        builder.AddEventStopPropagationAttribute(543, "onclick", true);

        builder.OpenElement(544, "div");
        builder.AddAttribute(545, "class", "range-field");
        builder.AddMarkupContent(546, "<span class=\"range-label\">Start:</span> ");
        builder.OpenElement(547, "button");
        builder.AddAttribute(548, "class", "arrow-btn");
        builder.AddAttribute(549, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AdjustStart(-1)));
        builder.AddAttribute(550, "title", "Decrease start");
        builder.AddMarkupContent(551, "<i class=\"fa fa-chevron-down\"></i>");
        builder.CloseElement();
        if (isEditingRange)
        {
            builder.AddMarkupContent(552, "<span class=\"hex-prefix\">0x</span> ");
            builder.OpenElement(553, "input");
            builder.AddAttribute(554, "type", "text");
            builder.AddAttribute(555, "class", "range-input");
            // maxlength 8 limits typed input to eight digits, the same width StartRangeEdit fills
            // in.
            builder.AddAttribute(556, "maxlength", "8");
            builder.AddAttribute(557, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleRangeKeyDown));
            builder.AddAttribute(558, "value", BindConverter.FormatValue(editStartHex));
            builder.AddAttribute(559, "oninput", EventCallback.Factory.CreateBinder(this, value => editStartHex = value, editStartHex));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(560, "span");
            builder.AddAttribute(561, "class", "range-value");
            // Clicking either displayed offset switches both of them to edit inputs.
            builder.AddAttribute(562, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartRangeEdit));
            builder.AddContent(563, "0x");
            // Falls back to eight zeros when nothing is selected, though the drawer is hidden in
            // that case.
            builder.AddContent(564, currentSelection?.Start.ToString("X8") ?? "00000000");
            builder.CloseElement();
        }
        builder.OpenElement(565, "button");
        builder.AddAttribute(566, "class", "arrow-btn");
        builder.AddAttribute(567, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AdjustStart(1)));
        builder.AddAttribute(568, "title", "Increase start");
        builder.AddMarkupContent(569, "<i class=\"fa fa-chevron-up\"></i>");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(570, " ");
        builder.AddMarkupContent(571, "<span class=\"range-separator\">-</span> ");

        builder.OpenElement(572, "div");
        builder.AddAttribute(573, "class", "range-field");
        builder.AddMarkupContent(574, "<span class=\"range-label\">End:</span> ");
        builder.OpenElement(575, "button");
        builder.AddAttribute(576, "class", "arrow-btn");
        builder.AddAttribute(577, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AdjustEnd(-1)));
        builder.AddAttribute(578, "title", "Decrease end");
        builder.AddMarkupContent(579, "<i class=\"fa fa-chevron-down\"></i>");
        builder.CloseElement();
        if (isEditingRange)
        {
            builder.AddMarkupContent(580, "<span class=\"hex-prefix\">0x</span> ");
            builder.OpenElement(581, "input");
            builder.AddAttribute(582, "type", "text");
            builder.AddAttribute(583, "class", "range-input");
            builder.AddAttribute(584, "maxlength", "8");
            builder.AddAttribute(585, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleRangeKeyDown));
            builder.AddAttribute(586, "value", BindConverter.FormatValue(editEndHex));
            builder.AddAttribute(587, "oninput", EventCallback.Factory.CreateBinder(this, value => editEndHex = value, editEndHex));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(588, "span");
            builder.AddAttribute(589, "class", "range-value");
            builder.AddAttribute(590, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartRangeEdit));
            builder.AddContent(591, "0x");
            builder.AddContent(592, currentSelection?.End.ToString("X8") ?? "00000000");
            builder.CloseElement();
        }
        builder.OpenElement(593, "button");
        builder.AddAttribute(594, "class", "arrow-btn");
        builder.AddAttribute(595, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AdjustEnd(1)));
        builder.AddAttribute(596, "title", "Increase end");
        builder.AddMarkupContent(597, "<i class=\"fa fa-chevron-up\"></i>");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(598, " ");
        builder.OpenElement(599, "span");
        builder.AddAttribute(600, "class", "range-bytes");
        builder.AddContent(601, "(");
        // The count is inclusive, so a range of 0x10 to 0x1F shows 16 bytes.
        builder.AddContent(602, (currentSelection.HasValue ? currentSelection.Value.End - currentSelection.Value.Start + 1 : 0).ToString("N0"));
        builder.AddContent(603, " bytes)");
        builder.CloseElement();
        if (isEditingRange)
        {
            builder.OpenElement(604, "button");
            builder.AddAttribute(605, "class", "range-btn apply");
            builder.AddAttribute(606, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyRangeEdit));
            builder.AddAttribute(607, "title", "Apply");
            builder.AddMarkupContent(608, "<i class=\"fa fa-check\"></i>");
            builder.CloseElement();
            builder.AddMarkupContent(609, " ");
            builder.OpenElement(610, "button");
            builder.AddAttribute(611, "class", "range-btn cancel");
            builder.AddAttribute(612, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelRangeEdit));
            builder.AddAttribute(613, "title", "Cancel");
            builder.AddMarkupContent(614, "<i class=\"fa fa-times\"></i>");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(615, " ");
        builder.OpenElement(616, "div");
        builder.AddAttribute(617, "class", "drawer-actions");
        builder.OpenElement(618, "button");
        builder.AddAttribute(619, "class", "secondaryButton");
        builder.AddAttribute(620, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearSelection));
        // Stops the click so that clearing does not also toggle the drawer through the header.
        builder.AddEventStopPropagationAttribute(621, "onclick", true);
        builder.AddMarkupContent(622, "<i class=\"fa fa-times\"></i> Clear");
        builder.CloseElement();
        builder.AddMarkupContent(623, " ");
        builder.OpenElement(624, "i");
        builder.AddAttribute(625, "class", "fa " + (isDrawerOpen ? "fa-chevron-down" : "fa-chevron-up"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(626, " ");
        builder.OpenElement(627, "div");
        builder.AddAttribute(628, "class", "drawer-content");
        // The grid appears only when at least one file produced checksums for the range.
        if (checksumResultsLeft.Any() || checksumResultsRight.Any())
        {
            builder.OpenElement(629, "div");
            builder.AddAttribute(630, "class", "checksum-comparison-grid");
            builder.OpenElement(631, "div");
            builder.AddAttribute(632, "class", "checksum-header");
            builder.AddMarkupContent(633, "<span class=\"checksum-algorithm-header\">Algorithm</span> ");
            builder.OpenElement(634, "span");
            builder.AddAttribute(635, "class", "checksum-file-header");
            builder.AddContent(636, fileIdLeft != null ? currentFileNameLeft : "No file");
            builder.CloseElement();
            builder.AddMarkupContent(637, " ");
            builder.OpenElement(638, "span");
            builder.AddAttribute(639, "class", "checksum-file-header");
            builder.AddContent(640, fileIdRight != null ? currentFileNameRight : "No file");
            builder.CloseElement();
            builder.CloseElement();

            // Rows pair the two result lists by index and run to the length of the longer list; a
            // missing side shows "-".
            for (int i = 0; i < Math.Max(checksumResultsLeft.Count, checksumResultsRight.Count); i++)
            {
                var leftResult = i < checksumResultsLeft.Count ? checksumResultsLeft[i] : null;
                var rightResult = i < checksumResultsRight.Count ? checksumResultsRight[i] : null;
                // The algorithm name is taken from the left entry when there is one, otherwise
                // from the right.
                string algorithmName = leftResult?.name ?? rightResult?.name ?? "";
                string leftValue = leftResult?.value ?? "-";
                string rightValue = rightResult?.value ?? "-";
                // A row counts as matching only when both values are equal real results, so two
                // dashes or two range errors do not match. isError marks the row when either side
                // reported the range error.
                bool isMatch = leftValue == rightValue && leftValue != "-" && leftValue != "Incorrect Selection Range";
                bool isError = leftValue == "Incorrect Selection Range" || rightValue == "Incorrect Selection Range";

                builder.OpenElement(641, "div");
                builder.AddAttribute(642, "class", "checksum-comparison-row " + (isError ? "error" : ""));
                builder.OpenElement(643, "span");
                builder.AddAttribute(644, "class", "checksum-name");
                builder.AddContent(645, algorithmName);
                builder.CloseElement();
                builder.AddMarkupContent(646, " ");
                builder.OpenElement(647, "span");
                builder.AddAttribute(648, "class", "checksum-value " + (isMatch ? "match" : ""));
                builder.AddContent(649, FormatChecksumValue(leftValue));
                builder.CloseElement();
                builder.AddMarkupContent(650, " ");
                builder.OpenElement(651, "span");
                builder.AddAttribute(652, "class", "checksum-value " + (isMatch ? "match" : ""));
                builder.AddContent(653, FormatChecksumValue(rightValue));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    #endregion
}
