/*
 * Exercises the two-panel hex editor page end to end with bUnit: opening files by picker and drop
 * zone, comparing, editing, undo and redo, checksums of a selection, search and replace, go-to,
 * the clipboard, byte swapping, download and closing a file. The page tests log in through
 * ServerLogin, render the page and, through OpenBoth, load the 16-byte Left and Right arrays,
 * which differ at offsets 2, 14 and 15. The helpers find cells by their data-offset attribute
 * inside one panel slot, and they drive selection and editing with the mouse and input events the
 * page handles. JS interop runs in loose mode, and the tests check which script functions the page
 * called and with which arguments. The last two tests call the Crc class directly, without the
 * page.
 */
using System.Text;
using AngleSharp.Dom;
using BrileTia;
using BrileTia.tools;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using Microsoft.Extensions.DependencyInjection;
using HexPage = BrileTia.Pages.hexEditor.Index;

namespace BrileTia.Tests;

/// <summary>The login session lives in the static SessionIDCache, so these tests run alone.</summary>
[CollectionDefinition(nameof(HexEditorTests), DisableParallelization = true)]
public class HexEditorSessionCollection { }

/// <summary>
/// Joins the collection defined above, which has parallelization disabled, because the login
/// session is held statically and would clash between tests running at the same time.
/// </summary>
[Collection(nameof(HexEditorTests))]
public class HexEditorTests : BunitContext
{
    // "123456789" DE AD 00 11 DE AD 22, and the same with offset 2 and offsets 14-15 changed.
    static readonly byte[] Left = Encoding.ASCII.GetBytes("123456789").Concat(new byte[] { 0xDE, 0xAD, 0x00, 0x11, 0xDE, 0xAD, 0x22 }).ToArray();
    /// <summary>
    /// Offset 13 is DE in both arrays, but offset 14 differs, so the DE AD pair starting at 13
    /// exists only in Left. The search and replace tests depend on this.
    /// </summary>
    static readonly byte[] Right = Encoding.ASCII.GetBytes("12X456789").Concat(new byte[] { 0xDE, 0xAD, 0x00, 0x11, 0xDE, 0xBE, 0xEF }).ToArray();

    public HexEditorTests()
    {
        // Registers the program's services with the ServerStandIn configuration. Loose mode makes
        // JS calls that were not set up return default values instead of failing the test.
        Services.AddBrileTia(ServerStandIn.Configuration, null);
        JSInterop.Mode = JSRuntimeMode.Loose;
        // Made here, outside the test body: its constructor starts the never-ending watchdog
        // loop, which xunit would otherwise wait for at the end of the test.
        api = Services.GetRequiredService<ApiService>();
    }

    readonly ApiService api;

    /// <summary>
    /// Chooses between the demo account and the regular account. The demo account is refused when
    /// it tries to open a file.
    /// </summary>
    void LogIn(bool demo) => ServerLogin.LogIn(Services, demo ? "demo" : "jan", demo ? "demo" : "jan123");

    /// <summary>
    /// Both uploads go to InputFile index 0, because once the left panel holds a file its picker
    /// leaves the markup, and the first picker left belongs to the right panel. The wait covers the
    /// asynchronous file read until both hex views exist.
    /// </summary>
    IRenderedComponent<HexPage> OpenBoth()
    {
        LogIn(false);
        var cut = Render<HexPage>();
        cut.FindComponents<InputFile>()[0].UploadFiles(InputFileContent.CreateFromBinary(Left, "left.bin"));
        cut.FindComponents<InputFile>()[0].UploadFiles(InputFileContent.CreateFromBinary(Right, "right.bin"));
        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll(".hex-view-wrapper").Count));
        return cut;
    }

    /// <summary>
    /// Slot index 0 is the left panel and index 1 the right.
    /// </summary>
    static IElement Slot(IRenderedComponent<HexPage> cut, bool left) => cut.FindAll(".hex-view-slot")[left ? 0 : 1];
    static IElement Cell(IRenderedComponent<HexPage> cut, bool left, int offset) =>
        Slot(cut, left).QuerySelector($"div.hex-byte[data-offset='{offset}']")!;
    static string Byte(IRenderedComponent<HexPage> cut, bool left, int offset) => Cell(cut, left, offset).TextContent.Trim();
    static IElement Button(IRenderedComponent<HexPage> cut, bool left, string title) =>
        Slot(cut, left).QuerySelector($"button[title='{title}']")!;

    /// <summary>
    /// MouseDown on the start cell, MouseEnter on the end cell and MouseUp together form a drag
    /// from start to end.
    /// </summary>
    static void Select(IRenderedComponent<HexPage> cut, bool left, int start, int end)
    {
        Cell(cut, left, start).MouseDown();
        Cell(cut, left, end).MouseEnter();
        Cell(cut, left, end).MouseUp();
        // The page settles a selection after a 100 ms debounce and then opens the checksum drawer.
        cut.WaitForAssertion(() => Assert.Contains("open", cut.Find(".checksum-drawer").ClassList));
    }

    static void EditHex(IRenderedComponent<HexPage> cut, bool left, int offset, string hex)
    {
        // A press and release on the same cell, with no drag, opens the inline input for that
        // byte.
        Cell(cut, left, offset).MouseDown();
        Cell(cut, left, offset).MouseUp();
        Slot(cut, left).QuerySelector("input.hex-byte.editing")!.Input(hex);
    }

    [Fact]
    public void OpensTwoFilesByPickerAndDropZone()
    {
        LogIn(false);
        var cut = Render<HexPage>();
        // Both empty panels hand their zone and file input to the drop script.
        Assert.Equal(2, JSInterop.VerifyInvoke("initDropZone", 2).Count);
        var zone = cut.FindAll(".file-dropzone")[0];
        // DragEnter adds drag-over and Drop removes it. The drop carries no file here; the files
        // come through the uploads below.
        zone.DragEnter();
        Assert.Contains("drag-over", cut.FindAll(".file-dropzone")[0].ClassList);
        cut.FindAll(".file-dropzone")[0].Drop();
        Assert.DoesNotContain("drag-over", cut.FindAll(".file-dropzone")[0].ClassList);

        cut.FindComponents<InputFile>()[0].UploadFiles(InputFileContent.CreateFromBinary(Left, "left.bin"));
        cut.FindComponents<InputFile>()[0].UploadFiles(InputFileContent.CreateFromBinary(Right, "right.bin"));

        cut.WaitForAssertion(() => Assert.Equal(new[] { "left.bin", "right.bin" }, cut.FindAll(".filename").Select(e => e.TextContent)));
        // The right file is 9 ASCII bytes plus 7 raw bytes, so 16 B.
        Assert.Equal("16 B", cut.FindAll(".filesize")[1].TextContent);
        // 0x31 is the ASCII code of '1', the first byte of Left.
        Assert.Equal("31", Byte(cut, true, 0));
        Assert.Equal("EF", Byte(cut, false, 15));
    }

    [Fact]
    public void DemoUserCannotOpenAFile()
    {
        LogIn(true);
        var cut = Render<HexPage>();
        cut.FindComponents<InputFile>()[0].UploadFiles(InputFileContent.CreateFromBinary(Left, "left.bin"));

        // The upload is refused, so no hex view appears and both panels keep their drop zones.
        Assert.Empty(cut.FindAll(".hex-view-wrapper"));
        Assert.Equal(2, cut.FindAll(".file-dropzone").Count);
    }

    [Fact]
    public void ComparesAndStepsThroughDifferences()
    {
        var cut = OpenBoth();

        // The three differing bytes at 2, 14 and 15 form two batches: {2} and {14, 15}.
        Assert.Equal("3", cut.Find(".diff-count").TextContent);
        Assert.Equal("1/2", cut.Find(".batch-pos").TextContent);
        Assert.Contains("difference", Cell(cut, true, 2).ClassList);
        Assert.DoesNotContain("difference", Cell(cut, true, 3).ClassList);

        cut.Find("button[title='Next diff batch']").Click();
        Assert.Equal("2/2", cut.Find(".batch-pos").TextContent);
        // The second batch starts at offset 14, row 0; both panels scroll there and it pulses.
        Assert.Contains(JSInterop.Invocations["scrollHexToRow"], i => (bool)i.Arguments[0]! && (int)i.Arguments[1]! == 0);
        Assert.Contains("batch-pulse", Cell(cut, false, 15).ClassList);
        cut.Find("button[title='Previous diff batch']").Click();
        Assert.Equal("1/2", cut.Find(".batch-pos").TextContent);
    }

    [Fact]
    public void EditsAByteInHexAndInAscii()
    {
        var cut = OpenBoth();

        EditHex(cut, true, 2, "58"); // 'X', as in the right file
        cut.WaitForAssertion(() => Assert.Equal("58", Byte(cut, true, 2)));
        // modified marks bytes changed since the file was loaded.
        Assert.Contains("modified", Cell(cut, true, 2).ClassList);
        // Differences follow the edited bytes, and editing moves on to the next byte.
        Assert.Equal("2", cut.Find(".diff-count").TextContent);
        Assert.NotNull(Slot(cut, true).QuerySelector("input.hex-byte.editing[maxlength='2']"));

        // The fourth ASCII character is offset 3. Typing Z there writes 0x5A over the right file's
        // '4'.
        Slot(cut, false).QuerySelectorAll("span.ascii-char")[3].Click();
        Slot(cut, false).QuerySelector("input.ascii-char.editing")!.Input("Z");
        cut.WaitForAssertion(() => Assert.Equal("5A", Byte(cut, false, 3)));
        Assert.Contains("modified", Cell(cut, false, 3).ClassList);
        // The left edit removed the difference at 2 and this edit adds one at 3, so 2 + 1 = 3.
        Assert.Equal("3", cut.Find(".diff-count").TextContent);
    }

    [Fact]
    public async Task UndoesAndRedoesByButtonsAndShortcuts()
    {
        var cut = OpenBoth();
        EditHex(cut, true, 0, "4A");
        cut.WaitForAssertion(() => Assert.Equal("4A", Byte(cut, true, 0)));

        // The titles include the shortcut text, and Button finds buttons by their full title.
        Button(cut, true, "Undo (Ctrl+Z)").Click();
        Assert.Equal("31", Byte(cut, true, 0));
        Button(cut, true, "Redo (Ctrl+Y)").Click();
        Assert.Equal("4A", Byte(cut, true, 0));

        // Ctrl+Z / Ctrl+Y reach the page through the registered key handler.
        var reference = JSInterop.VerifyInvoke("registerHexEditorKeyHandler").Arguments[0];
        // The handler holds a reference to the page itself, which is why the shortcut methods are
        // public members of HexPage.
        Assert.IsType<DotNetObjectReference<HexPage>>(reference);
        // InvokeAsync runs the call on the renderer's dispatcher, as a call from JS would be.
        await cut.InvokeAsync(() => cut.Instance.HandleUndoShortcut());
        Assert.Equal("31", Byte(cut, true, 0));
        await cut.InvokeAsync(() => cut.Instance.HandleRedoShortcut());
        Assert.Equal("4A", Byte(cut, true, 0));
    }

    [Fact]
    public void ShowsChecksumsOfTheSelectedRange()
    {
        var cut = OpenBoth();
        // Offsets 0 to 8 are the nine ASCII digits, and the right panel has X at offset 2 of that
        // range.
        Select(cut, true, 0, 8);

        Assert.Contains("(9 bytes)", cut.Find(".range-bytes").TextContent);
        // In each comparison row, value index 0 belongs to the left file and index 1 to the right.
        var row = cut.FindAll(".checksum-comparison-row").First(r => r.QuerySelector(".checksum-name")!.TextContent == "CRC-16");
        var values = row.QuerySelectorAll(".checksum-value").Select(v => v.TextContent).ToArray();
        Assert.Equal("BB3D", values[0]);      // CRC-16/ARC of "123456789"
        Assert.NotEqual("BB3D", values[1]);   // "12X456789"
        // Both panels show the range the checksums were taken from.
        Assert.Contains("selected", Cell(cut, false, 8).ClassList);
    }

    [Fact]
    public void RangeEditClampsAnEightDigitStartToTheFile()
    {
        var cut = OpenBoth();
        Select(cut, true, 0, 8);

        // The selection's checksum work may still hold the renderer: the clicks are fired on its thread.
        Act.Click(cut, () => cut.FindAll(".range-value")[0]);
        // 80000000 read as hex is 2147483648, far past the last offset, 15.
        cut.FindAll(".range-input")[0].Input("80000000");
        Act.Click(cut, () => cut.Find(".range-btn.apply"));

        // 0x80000000 lies past the 16-byte file: with the end 8 the range runs 8 to the last byte.
        Assert.Contains("(8 bytes)", cut.Find(".range-bytes").TextContent);
        Assert.Contains("selected", Cell(cut, true, 15).ClassList);
        // The first checksum row holds a computed value for the clamped range rather than text
        // with a dash.
        Assert.DoesNotContain("-", cut.FindAll(".checksum-comparison-row")[0].QuerySelectorAll(".checksum-value")[0].TextContent);
    }

    [Fact]
    public void SearchesHexAndAsciiInBothPanelsAndInOne()
    {
        var cut = OpenBoth();

        // Hex search text may include spaces; the replace test below searches DEAD without them.
        cut.Find(".global-search-bar input.search-input").Input("DE AD");
        cut.Find(".global-search-bar .search-btn").Click();
        // Offset 9 is in both files, 13 only in the left one.
        Assert.Equal("1 / 2", cut.Find(".results-count").TextContent);
        Assert.Contains("selected", Cell(cut, false, 9).ClassList);
        // The last nav button steps to the next hit. Hit 2 starts at 13 and covers 13 to 14.
        cut.Find(".global-search-bar .nav-btn:last-child").Click();
        Assert.Equal("2 / 2", cut.Find(".results-count").TextContent);
        Assert.Contains("selected", Cell(cut, true, 14).ClassList);
        // That hit exists only in Left, so the right panel's offset 14 is not selected.
        Assert.DoesNotContain("selected", Cell(cut, false, 14).ClassList);

        cut.Find("button[title='Switch to separate search']").Click();
        var rightBar = Slot(cut, false).QuerySelector(".panel-search-bar")!;
        rightBar.QuerySelectorAll(".mode-btn")[1].Click(); // ASCII
        // In ASCII mode, X4 matches the right file's bytes at offsets 2 and 3.
        Slot(cut, false).QuerySelector(".panel-search-bar input.search-input")!.Input("X4");
        Slot(cut, false).QuerySelector(".panel-search-bar .search-btn")!.Click();
        Assert.Equal("1/1", Slot(cut, false).QuerySelector(".results-count")!.TextContent);
        Assert.Contains("selected", Cell(cut, false, 3).ClassList);
        // A separate search in the right panel gives the left panel no results counter.
        Assert.Null(Slot(cut, true).QuerySelector(".results-count"));
    }

    [Fact]
    public void ReplacesOneHitAndAllHits()
    {
        var cut = OpenBoth();
        cut.Find(".global-search-bar input.search-input").Input("DEAD");
        cut.Find(".global-search-bar .search-btn").Click();
        cut.Find("button[title='Toggle replace']").Click();
        cut.Find(".replace-input-wrapper input").Input("CAFE");

        cut.Find("button[title='Replace current']").Click();
        // The hit at 9 is in both files, so both are written; the one at 13 is left.
        Assert.Equal("CA", Byte(cut, true, 9));
        Assert.Equal("CA", Byte(cut, false, 9));
        // Replace current writes only the current hit, so Left's 13 keeps DE.
        Assert.Equal("DE", Byte(cut, true, 13));

        cut.Find(".global-search-bar input.search-input").Input("31 32"); // "12", at offset 0 in both files
        cut.Find(".global-search-bar .search-btn").Click();
        // Replace all writes every hit in both panels. Afterwards the search text no longer
        // matches anything.
        cut.Find("button[title='Replace all']").Click();
        Assert.Equal(new[] { "CA", "FE" }, new[] { Byte(cut, true, 0), Byte(cut, true, 1) });
        Assert.Equal(new[] { "CA", "FE" }, new[] { Byte(cut, false, 0), Byte(cut, false, 1) });
        Assert.Equal("No results", cut.Find(".no-results").TextContent);
    }

    [Fact]
    public void GoesToAnOffsetAndRefusesOnePastTheEnd()
    {
        var cut = OpenBoth();

        cut.Find("button[title='Go to offset']").Click();
        // 0x10 = 16 is one past the last offset, 0xF, of a 16-byte file.
        cut.Find(".goto-input").Input("0x10");
        cut.Find(".goto-modal .primaryButton").Click();
        Assert.Equal("Offset out of range (max: 0xF)", cut.Find(".goto-modal .error-text").TextContent);

        // c without a prefix is read as hex 12. The modal closes and both panels select offset 12.
        cut.Find(".goto-input").Input("c");
        cut.Find(".goto-modal .primaryButton").Click();
        Assert.Empty(cut.FindAll(".goto-modal"));
        Assert.Contains("selected", Cell(cut, true, 12).ClassList);
        Assert.Contains("selected", Cell(cut, false, 12).ClassList);
        // Argument index 1 is the row of offset 12, which is row 0.
        Assert.Contains(JSInterop.Invocations["scrollHexView"], i => (int)i.Arguments[1]! == 0);
    }

    [Fact]
    public void CopiesAndPastesASelection()
    {
        var cut = OpenBoth();
        // Only the clipboard read is set up, to return DE AD. Other calls stay loose.
        JSInterop.Setup<string?>("readFromClipboard").SetResult("DE AD");

        Select(cut, true, 12, 14);
        Button(cut, true, "Copy (Ctrl+C)").Click();
        // Offsets 12 to 14 of Left are 11 DE AD, copied as spaced hex.
        cut.WaitForAssertion(() => Assert.Equal("11 DE AD", JSInterop.VerifyInvoke("copyToClipboard").Arguments[0]));

        Button(cut, false, "Paste (Ctrl+V)").Click();
        // The two pasted bytes land at 12 and 13, and offset 14 keeps Right's BE.
        cut.WaitForAssertion(() => Assert.Equal(new[] { "DE", "AD", "BE" }, new[] { Byte(cut, false, 12), Byte(cut, false, 13), Byte(cut, false, 14) }));
    }

    [Fact]
    public void SwapsBytePairs()
    {
        var cut = OpenBoth();

        // Every byte pair is exchanged: pair (0,1) 31 32 becomes 32 31, and pair (14,15) AD 22
        // becomes 22 AD.
        Slot(cut, true).QuerySelector(".swap-btn")!.Click();

        Assert.Equal(new[] { "32", "31", "34", "33" }, Enumerable.Range(0, 4).Select(o => Byte(cut, true, o)));
        Assert.Equal("22", Byte(cut, true, 14));
        Assert.Equal("AD", Byte(cut, true, 15));
    }

    [Fact]
    public void DownloadsTheEditedFile()
    {
        var cut = OpenBoth();
        EditHex(cut, false, 15, "00");
        cut.WaitForAssertion(() => Assert.Equal("00", Byte(cut, false, 15)));

        Button(cut, false, "Download file").Click();

        // downloadFile receives the file name and the content encoded as base64.
        var call = JSInterop.VerifyInvoke("downloadFile");
        Assert.Equal("right.bin", call.Arguments[0]);
        // ToArray makes a copy, so the shared static Right array stays unchanged for the other
        // tests.
        var expected = Right.ToArray();
        expected[15] = 0;
        Assert.Equal(expected, Convert.FromBase64String((string)call.Arguments[1]!));
    }

    [Fact]
    public void ClosesAFile()
    {
        var cut = OpenBoth();

        Slot(cut, true).QuerySelector(".close-btn")!.Click();
        // The confirmation text names the left panel as the one being closed.
        Assert.Contains("left", cut.Find(".modal-body p").TextContent);
        cut.Find(".modal-footer .primaryButton").Click();

        Assert.NotNull(Slot(cut, true).QuerySelector(".file-dropzone"));
        Assert.NotNull(Slot(cut, false).QuerySelector(".hex-view-wrapper"));
        // With only one file open there is nothing to compare, so no difference indicator remains.
        Assert.Empty(cut.FindAll(".diff-indicator"));
    }

    [Fact]
    public void ChecksumsMatchPublishedCheckValues()
    {
        // calculateCRC takes a byte list and returns named results, turned into a dictionary keyed
        // by name. The nine digits 1 to 9 are the usual check input.
        var results = new Crc().calculateCRC(Encoding.ASCII.GetBytes("123456789").ToList())
            .ToDictionary(r => r.name, r => r.value);

        Assert.Equal("BB3D", results["CRC-16"]);                    // CRC-16/ARC
        Assert.Equal("4B37", results["CRC-16 (Modbus)"]);           // CRC-16/MODBUS
        Assert.Equal("31C3", results["CRC-CCITT ZERO, (XModem)"]);  // CRC-16/XMODEM
        Assert.Equal("29B1", results["CRC-CCITT (0xFFFF)"]);        // CRC-16/CCITT-FALSE
        Assert.Equal("E5CC", results["CRC-CCITT (0x1D0F)"]);        // CRC-16/AUG-CCITT
        Assert.Equal("2189", results["CRC-CCITT (KERMIT)"]);        // CRC-16/KERMIT
        // The DCM 6.1 entry is the 6.2 value with its two bytes swapped.
        Assert.Equal("3DBB", results["CRC DCM 6.1 (dynamic block lenght)"]);
        Assert.Equal("BB3D", results["CRC DCM 6.2 (dynamic block lenght)"]);
    }

    [Fact]
    public void LengthBoundChecksumsRefuseOtherLengths()
    {
        // Three bytes match none of the fixed lengths, so those entries return the refusal text
        // instead of a number.
        var odd = new Crc().calculateCRC(new List<byte> { 1, 2, 3 }).ToDictionary(r => r.name, r => r.value);
        Assert.Equal("Incorrect Selection Range", odd["CRC-EDC17-OLD (TOP) (Expected 128 Bytes)"]);
        Assert.Equal("Incorrect Selection Range", odd["CRC-EDC17-NEW (Calculated from 126 Bytes)"]);
        Assert.Equal("Incorrect Selection Range", odd["CRC-MAGNETI MARELLI"]);

        // 64 little-endian words 0x0001: 16-bit sum 0x0040; 32 dwords 0x00010001: 0x00200020.
        var block = Enumerable.Range(0, 128).Select(i => (byte)(i % 2 == 0 ? 1 : 0)).ToList();
        // The 128-byte block has the length the fixed-length entries need, so they compute a value
        // this time.
        var tricore = new Crc().calculateCRC(block).ToDictionary(r => r.name, r => r.value);
        Assert.Equal("0040", tricore["CRC-EDC17-OLD (TOP) (Expected 128 Bytes)"]);
        Assert.Equal("00200020", tricore["CRC-EDC17-OLD (BOTTOM) (Expected 128 Bytes)"]);
        Assert.Equal("4000", tricore["CRC-MAGNETI MARELLI"]); // 64 big-endian words 0x0100
    }
}
