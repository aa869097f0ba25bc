/*
 * Drives the diagnostic gateway components through bUnit: a DidView table of two DID definitions,
 * a DidEditDialog opened from that table through a small host component, a ModalDialog, and the
 * DidDecoder that turns response bytes into text and text back into bytes. The table and editor
 * tests share one list built by Dids, so a change made in the dialog shows up when the table next
 * renders the same objects. The decoder tests build raw byte arrays and assert the exact string
 * Decode returns, including the empty string when the data runs out. They also check that Encode
 * followed by Decode gives back the input.
 */
using System.Text;
using BrileTia.Pages.diagnosticgateway;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using static BrileTia.Pages.diagnosticgateway.DidView;

namespace BrileTia.Tests;

/// <summary>The diagnostic gateway components (no page renders them): DID table, DID editor, modal dialog, decoder.</summary>
public class DiagnosticGatewayTests : BunitContext
{
    /// <summary>
    /// Builds a new list on each call, so each test and each Host works on its own definitions. The
    /// second entry is a 4-byte HEX DID, whose text form is 11 characters long.
    /// </summary>
    static List<DidDefinition> Dids() => new()
    {
        new DidDefinition { Did = 0xF190, Name = "VIN", Type = DataType.ASCII, Length = 17, Value = "WVWZZZ1KZAW123456" },
        new DidDefinition { Did = 0xF18C, Name = "Serial", Type = DataType.HEX, Length = 4, Value = "01 02 03 04" },
    };

    /// <summary>What a parent does with the two: double-click on a row opens the editor for it, Save and Cancel close it.</summary>
    class Host : ComponentBase
    {
        /// <summary>
        /// Passed to DidView as the same list object, so the editor's in-place changes to a
        /// definition appear in the table rows.
        /// </summary>
        public List<DidDefinition> Items = Dids();
        /// <summary>
        /// Null while no row is being edited. OnEdit sets it and both dialog callbacks clear it,
        /// and it drives both the editor's Visible flag and its Definition.
        /// </summary>
        public DidDefinition Editing;
        public string Closed = "";

        /// <summary>
        /// Each callback is created with this host as receiver, so after it runs, ComponentBase
        /// re-renders the host and the dialog gets the new Visible and Definition. The sequence
        /// numbers 0 to 7 stay fixed per call site, as render tree diffing expects.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder b)
        {
            b.OpenComponent<DidView>(0);
            b.AddComponentParameter(1, nameof(DidView.Items), Items);
            b.AddComponentParameter(2, nameof(DidView.OnEdit), EventCallback.Factory.Create<DidDefinition>(this, d => Editing = d));
            b.CloseComponent();
            b.OpenComponent<DidEditDialog>(3);
            b.AddComponentParameter(4, nameof(DidEditDialog.Visible), Editing != null);
            b.AddComponentParameter(5, nameof(DidEditDialog.Definition), Editing);
            b.AddComponentParameter(6, nameof(DidEditDialog.OnSave), EventCallback.Factory.Create(this, () => { Closed = "save"; Editing = null; }));
            b.AddComponentParameter(7, nameof(DidEditDialog.OnCancel), EventCallback.Factory.Create(this, () => { Closed = "cancel"; Editing = null; }));
            b.CloseComponent();
        }
    }

    [Fact]
    public void DidTableShowsRowsAndFiltersTheModifyValue()
    {
        var items = Dids();
        var cut = Render<DidView>(p => p.Add(x => x.Items, items).Add(x => x.Title, "Engine"));

        var rows = cut.FindAll(".did-row");
        Assert.Equal(2, rows.Count);
        Assert.Contains("F190", rows[0].TextContent);
        Assert.Contains("WVWZZZ1KZAW123456", rows[0].TextContent);
        // 11 is the text length of 4 bytes: 4 × 2 hex digits plus 3 separating spaces.
        Assert.Equal("11", cut.FindAll(".did-modify-input")[1].GetAttribute("maxlength"));

        // Worked trace: dropping x and z and upper-casing gives 0A 0B 0C 0D 0E, and the
        // 11-character limit then stops after 0D.
        cut.FindAll(".did-modify-input")[1].Input("0a 0bxz 0c 0d 0e");

        Assert.Equal("0A 0B 0C 0D", items[1].ValueModify);   // upper-cased, non-hex dropped, cut to 4 bytes' text
        // The value attribute shows that the filtered text is written back into the input as well
        // as into the model.
        Assert.Equal("0A 0B 0C 0D", cut.FindAll(".did-modify-input")[1].GetAttribute("value"));
    }

    [Fact]
    public void DoubleClickOpensTheEditorAndSaveKeepsTheEdit()
    {
        var cut = Render<Host>();

        // Row index 1 is the F18C definition, so the editor opens on that one.
        cut.FindAll(".did-row")[1].DoubleClick();

        Assert.Equal("F18C", cut.Find(".did-editor input[readonly]").GetAttribute("value"));
        // Input index 1 comes after the read-only DID field. Change writes the new name straight
        // into the shared definition.
        cut.FindAll(".did-editor input")[1].Change("Serial number");
        cut.Find(".did-editor button.primary").Click();
        Assert.Equal("save", cut.Instance.Closed);
        // Once OnSave clears Editing, the host renders the dialog with Visible false, and no
        // .did-editor element remains.
        Assert.Empty(cut.FindAll(".did-editor"));
        Assert.Contains("Serial number", cut.FindAll(".did-row")[1].TextContent);
    }

    [Fact]
    public void CancelClosesTheEditorWithoutRollingBack()
    {
        var cut = Render<Host>();
        cut.FindAll(".did-row")[0].DoubleClick();

        // The first select is the action. Button index 1 below is the dialog's cancel button.
        cut.FindAll(".did-editor select")[0].Change("Block");
        cut.FindAll(".did-editor button")[1].Click();

        Assert.Equal("cancel", cut.Instance.Closed);
        Assert.Empty(cut.FindAll(".did-editor"));
        Assert.Equal(GatewayAction.Block, cut.Instance.Items[0].Action);   // edits go straight into the definition
    }

    [Fact]
    public void ModalShowsItsMessageAndOkClosesIt()
    {
        var closed = false;
        var cut = Render<ModalDialog>(p => p.Add(x => x.Visible, true).Add(x => x.Title, "Gateway").Add(x => x.Message, "ECU not answering")
            .Add(x => x.Type, ModalType.Error).Add(x => x.OnClose, () => closed = true));

        Assert.Equal("ECU not answering", cut.Find(".modal-message").TextContent);
        // ModalType.Error picks the circle-xmark icon.
        Assert.NotNull(cut.Find(".fa-circle-xmark"));

        cut.Find("button").Click();
        Assert.True(closed);
        // Re-rendering with Visible false leaves no markup at all, not even an empty wrapper.
        cut.Render(p => p.Add(x => x.Visible, false));
        Assert.Empty(cut.Markup.Trim());
    }

    [Theory]
    [InlineData(DataType.ASCII, Endian.Big, "56 49 4E 00 00", "VIN")]
    [InlineData(DataType.HEX, Endian.Big, "1A 2B 3C", "1A 2B 3C")]
    [InlineData(DataType.UInt8, Endian.Big, "FF", "255")]
    [InlineData(DataType.UInt16, Endian.Big, "12 34", "4660")]
    [InlineData(DataType.UInt16, Endian.Little, "12 34", "13330")]
    [InlineData(DataType.UInt32, Endian.Big, "00 01 00 00", "65536")]
    [InlineData(DataType.UInt32, Endian.Little, "00 00 01 00", "65536")]
    [InlineData(DataType.Int8, Endian.Big, "FE", "-2")]
    [InlineData(DataType.Int16, Endian.Big, "FF FE", "-2")]
    [InlineData(DataType.Int16, Endian.Little, "FE FF", "-2")]
    [InlineData(DataType.Int32, Endian.Big, "FF FF FF FE", "-2")]
    [InlineData(DataType.Int32, Endian.Little, "FE FF FF FF", "-2")]
    [InlineData(DataType.Float32, Endian.Big, "3F C0 00 00", "1.5")]
    [InlineData(DataType.Float32, Endian.Little, "00 00 C0 3F", "1.5")]
    public void DecoderDecodesEachType(DataType type, Endian endian, string hex, string expected)
    {
        // The three leading bytes sit in front of the value, and Offset = 3 skips them. Length 8
        // is longer than every payload here, so each case also relies on the decoder stopping at
        // the data end. Example: UInt16 big-endian 12 34 reads 0x1234 = 4660, while little-endian
        // reads 0x3412 = 13330. ASCII drops the trailing zero bytes.
        var raw = new byte[] { 0x62, 0xF1, 0x90 }.Concat(Convert.FromHexString(hex.Replace(" ", ""))).ToArray();
        var def = new DidDefinition { Type = type, Endian = endian, Offset = 3, Length = 8 };

        Assert.Equal(expected, new DidDecoder().Decode(def, raw));
    }

    [Fact]
    public void DecoderCutsAtTheDataEndAndGivesNothingPastIt()
    {
        var raw = Convert.FromHexString("0102030405");

        // Offset 2 with length 4 on five bytes yields only the three bytes that exist.
        Assert.Equal("03 04 05", new DidDecoder().Decode(new DidDefinition { Type = DataType.HEX, Offset = 2, Length = 4 }, raw));
        Assert.Equal("", new DidDecoder().Decode(new DidDefinition { Type = DataType.HEX, Offset = 5, Length = 1 }, raw));
        // Null raw data yields the empty string rather than an exception.
        Assert.Equal("", new DidDecoder().Decode(new DidDefinition { Type = DataType.HEX, Length = 1 }, null));
        // A number cut short by the data end has no value either.
        Assert.Equal("", new DidDecoder().Decode(new DidDefinition { Type = DataType.UInt16, Offset = 4, Length = 2 }, raw));
        // Float32 needs 4 bytes, but only 3 remain from offset 2.
        Assert.Equal("", new DidDecoder().Decode(new DidDefinition { Type = DataType.Float32, Offset = 2, Length = 4 }, raw));
    }

    [Fact]
    public void DecoderEncodesAsciiHexAndNumbersInTheirWidthAndByteOrder()
    {
        var d = new DidDecoder();

        Assert.Equal(Encoding.ASCII.GetBytes("WVW"), d.Encode(new DidDefinition { Type = DataType.ASCII }, "WVW"));
        Assert.Equal(new byte[] { 0x1A, 0x2B }, d.Encode(new DidDefinition { Type = DataType.HEX }, "1A 2B"));
        // With no Endian set, the encoding is big-endian: 4660 = 0x1234 becomes 12 34.
        Assert.Equal(new byte[] { 0x12, 0x34 }, d.Encode(new DidDefinition { Type = DataType.UInt16 }, "4660"));
        // -2 in 32-bit two's complement is FFFFFFFE, written lowest byte first.
        Assert.Equal(new byte[] { 0xFE, 0xFF, 0xFF, 0xFF }, d.Encode(new DidDefinition { Type = DataType.Int32, Endian = Endian.Little }, "-2"));
    }

    [Theory]
    [InlineData(DataType.UInt8, Endian.Big, "255")]
    [InlineData(DataType.UInt16, Endian.Little, "13330")]
    [InlineData(DataType.UInt32, Endian.Big, "65536")]
    [InlineData(DataType.Int8, Endian.Big, "-2")]
    [InlineData(DataType.Int16, Endian.Big, "-2")]
    [InlineData(DataType.Float32, Endian.Little, "1.5")]
    public void DecoderDecodesWhatItEncodes(DataType type, Endian endian, string value)
    {
        // Offset defaults to 0 and Length 4 covers the widest type, so Decode reads back exactly
        // the bytes Encode wrote. For example, UInt16 little-endian 13330 goes out as 12 34 and
        // comes back as 13330.
        var def = new DidDefinition { Type = type, Endian = endian, Length = 4 };

        Assert.Equal(value, new DidDecoder().Decode(def, new DidDecoder().Encode(def, value)));
    }
}
