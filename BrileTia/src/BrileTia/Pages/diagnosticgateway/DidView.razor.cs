/*
 * Renders a grid of DID rows under a fixed header, and holds the model types the grid shows. Each
 * row lists the DID, name, decoded value, an editable modify field, a count, a local-response
 * toggle, the action and the status. The value and count cells get a "diff" class while their
 * ChangeTracker reports a recent change. Typing in the modify field runs ValueModify through
 * DidModifyRules.Filter on every input, and double-clicking a row raises OnEdit with that row's
 * object. The checkbox switches Action between LocalResponse and Pass.
 */
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BrileTia.Pages.diagnosticgateway;


public class DidView : ComponentBase, IDisposable
{

    [Parameter]
    public List<DidDefinition> Items { get; set; } = new();

    [Parameter]
    public string Title { get; set; }

    [Parameter]
    public EventCallback<DidDefinition> OnEdit { get; set; }

    /// <summary>
    /// Eight columns, matching the eight header cells and the eight cells built for each row;
    /// header and rows share this value so their columns line up.
    /// </summary>
    private string GridTemplate =
"80px 320px 1fr 1fr 80px 20px 130px 100px";

    public void Dispose()
    {
    }

    private async Task EditRow(DidDefinition did)
    {
        await OnEdit.InvokeAsync(did);
    }


    /// <summary>
    /// Returning null leaves the maxlength attribute out, since Blazor omits attributes whose value
    /// is null; a resolved 0 means unlimited.
    /// </summary>
    private string ModifyMaxLength(DidDefinition did)
    {
        var length = DidModifyRules.ResolveLength(did);
        return length > 0 ? length.ToString() : null;
    }

    private void ApplyModifyFilter(DidDefinition did)
    {
        did.ValueModify = DidModifyRules.Filter(did, did.ValueModify);
    }

    /// <summary>
    /// The checkbox has only two states: unchecking sets Pass whatever the action was, so a Block
    /// row that is checked and then unchecked ends as Pass.
    /// </summary>
    private void ToggleLocalResponse(DidDefinition did, ChangeEventArgs e)
    {
        var enabled = (bool)e.Value;
        did.Action = enabled
            ? GatewayAction.LocalResponse
            : GatewayAction.Pass;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!string.IsNullOrEmpty(Title))
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "did-title");
            builder.AddContent(2, Title);
            builder.CloseElement();
        }

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "did-view-wrapper");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "did-header");
        builder.AddAttribute(7, "style", "grid-template-columns:" + GridTemplate);
        builder.AddMarkupContent(8,
            "<div class=\"did-cell\">DID</div>" +
            "<div class=\"did-cell\">NAME</div>" +
            "<div class=\"did-cell\">VALUE</div>" +
            "<div class=\"did-cell\">MODIFY VALUE</div>" +
            "<div class=\"did-cell\">COUNT</div>" +
            "<div class=\"did-cell\"></div>" +
            "<div class=\"did-cell\">ACTION</div>" +
            "<div class=\"did-cell\">STATUS</div>");
        builder.CloseElement();

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "did-scroll-container");

        // Each lambda captures this iteration's row, so its events act on the matching
        // DidDefinition object in Items.
        foreach (var row in Items)
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "did-row");
            builder.AddAttribute(20, "style", "grid-template-columns:" + GridTemplate);
            builder.AddAttribute(21, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditRow(row)));

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "did-cell");
            builder.AddContent(24, row.Did.ToString("X4"));
            builder.CloseElement();

            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "did-cell");
            builder.AddContent(28, row.Name);
            builder.CloseElement();

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "did-cell did-value " + (row.ValueChange.IsChanged ? "diff" : ""));
            builder.AddContent(32, row.Value);
            builder.CloseElement();

            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "did-cell did-modify");
            builder.OpenElement(36, "input");
            builder.AddAttribute(37, "class", "did-modify-input");
            builder.AddAttribute(38, "maxlength", ModifyMaxLength(row));
            builder.AddAttribute(39, "spellcheck", "false");
            builder.AddAttribute(40, "autocomplete", "off");
            // Empty handlers paired with stopPropagation keep clicks and double-clicks in the
            // field from reaching the row, so editing the text never raises OnEdit.
            builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { }));
            builder.AddEventStopPropagationAttribute(42, "onclick", true);
            builder.AddAttribute(43, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { }));
            builder.AddEventStopPropagationAttribute(44, "ondblclick", true);
            builder.AddAttribute(45, "value", BindConverter.FormatValue(row.ValueModify));
            // Each keystroke stores the raw text and filters it at once; the next render writes
            // the filtered text back, so rejected characters vanish from the field.
            builder.AddAttribute(46, "oninput", EventCallback.Factory.CreateBinder(this, value =>
            {
                row.ValueModify = value;
                ApplyModifyFilter(row);
            }, row.ValueModify));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "did-cell did-count " + (row.CountChange.IsChanged ? "diff" : ""));
            builder.AddContent(50, row.Count);
            builder.CloseElement();

            // This cell is a td rather than a div, but it still takes the sixth grid column.
            builder.OpenElement(52, "td");
            builder.AddAttribute(53, "class", "action-toggle");
            builder.OpenElement(54, "input");
            builder.AddAttribute(55, "type", "checkbox");
            builder.AddAttribute(56, "checked", row.Action == GatewayAction.LocalResponse);
            builder.AddAttribute(57, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleLocalResponse(row, e)));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "did-cell");
            builder.AddContent(61, row.Action);
            builder.CloseElement();

            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "did-cell");
            builder.AddContent(65, row.Status);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    public class EcuDefinition
    {
        public uint RxId { get; set; }
        public uint TxId { get; set; }
        public string Source { get; set; } = "";
        public List<DidDefinition> Dids { get; set; } = new();

        

    }
    /// <summary>
    /// Unmarked properties are the stored configuration; JsonIgnore keeps live values such as the
    /// decoded Value, counters, status and raw bytes out of serialized JSON. With default enum
    /// values a new definition is UInt8, Pass and Big-endian.
    /// </summary>
    public class DidDefinition
    {
        public ushort Did { get; set; }

        public string Name { get; set; } = "";

        public string ModifyPattern { get; set; } = "";

        public bool ModifyUpperCase { get; set; }

        public int ModifyLength { get; set; }


        [JsonIgnore]
        public string Value { get; set; } = "";

        public DataType Type { get; set; }
        public GatewayAction Action { get; set; }

        public int Length { get; set; }
        public int Offset { get; set; }
        public Endian Endian { get; set; }

        [JsonIgnore]
        public ChangeTracker ValueChange { get; set; } = new();
        [JsonIgnore]
        public ChangeTracker CountChange { get; set; } = new();

        [JsonIgnore]
        public string ValueModify { get; set; } = "";

        [JsonIgnore]
        public int Count { get; set; }

        [JsonIgnore]
        public DidStatus Status { get; set; }

        [JsonIgnore]
        public byte[] RawData { get; set; } = Array.Empty<byte>();
    }

    /// <summary>
    /// IsChanged is worked out on every read by comparing ChangedAt with DateTime.Now, so ChangedAt
    /// must be set in local time. The default DateTime.MinValue reads as unchanged, and a highlight
    /// only clears on a later render.
    /// </summary>
    public class ChangeTracker
    {
        public DateTime ChangedAt { get; set; }
        public bool IsChanged => (DateTime.Now - ChangedAt).TotalSeconds < 2;


    }    


    /// <summary>
    /// Waiting comes first, so a new definition's Status starts as Waiting.
    /// </summary>
    public enum DidStatus
    {
        Waiting,
        Ok,
        Negative,
        Timeout,
        Unknown
    }
    public enum DataType
    {
        UInt8,
        UInt16,
        UInt32,

        Int8,
        Int16,
        Int32,

        Float32,

        ASCII,
        HEX
    }

    public enum GatewayAction
    {
        Pass,
        LocalResponse,
        Block
    }

    public enum Endian
    {
        Big,
        Little
    }
    
}
