/*
 * Renders a modal dialog for editing one DID definition, drawn only while Visible is true. Its
 * inputs are bound straight to the Definition object the parent passes in. Name, action, data
 * type, length, offset and modify text therefore change on that shared object as each field
 * changes, not when Save is pressed. Save and Cancel only raise OnSave or OnCancel. Hiding the
 * dialog rests with whoever sets Visible. The render tree is built by hand with fixed sequence
 * numbers so the renderer can match elements between renders.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BrileTia.Pages.diagnosticgateway;

public class DidEditDialog : ComponentBase
{
    [Parameter] public bool Visible { get; set; }

    /// <summary>
    /// Must be set whenever Visible is true: rendering reads its members with no null check, and
    /// every binder writes into this same object.
    /// </summary>
    [Parameter] public DidView.DidDefinition Definition { get; set; }

    [Parameter] public string RawData { get; set; } = "";

    [Parameter] public string DecodedValue { get; set; } = "";

    [Parameter] public EventCallback OnSave { get; set; }

    [Parameter] public EventCallback OnCancel { get; set; }

    /// <summary>
    /// Sums up the modify rules from DidModifyRules in one line. With no ModifyPattern or
    /// ModifyLength set and Type UInt16 it gives "[0-9] max 5"; a resolved length of 0 reads
    /// "unlimited".
    /// </summary>
    private string EffectiveRule
    {
        get
        {
            var length = DidModifyRules.ResolveLength(Definition);
            var pattern = DidModifyRules.ResolvePattern(Definition);
            var max = length > 0 ? length.ToString() : "unlimited";
            return $"[{pattern}] max {max}";
        }
    }

    /// <summary>
    /// Only raises OnSave; the binders have already written the edits into Definition.
    /// </summary>
    private async Task Save()
    {
        await OnSave.InvokeAsync();
    }

    /// <summary>
    /// Only raises OnCancel; edits the binders already wrote into Definition stay in place.
    /// </summary>
    private async Task Cancel()
    {
        await OnCancel.InvokeAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Returning before any element is opened renders nothing, which is how the dialog is
        // hidden.
        if (!Visible)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-overlay");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "modal-content did-editor");
        // Clicks inside the content box stop here and do not bubble to the overlay or further up.
        builder.AddEventStopPropagationAttribute(4, "onclick", true);
        builder.AddMarkupContent(5, "<div class=\"modal-header\"><i class=\"fa fa-pen\"></i> <span>Edit DID</span></div>");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "modal-body");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "columns");

        // Parameters
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "channel-box");
        builder.AddMarkupContent(12, "<div class=\"channel-title\">Parameters</div>");

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "field");
        builder.AddMarkupContent(15, "<label>DID</label> ");
        builder.OpenElement(16, "input");
        builder.AddAttribute(17, "class", "input");
        // The DID is shown as four upper-case hex digits, e.g. 0x22 as "0022", and cannot be
        // edited here.
        builder.AddAttribute(18, "value", Definition.Did.ToString("X4"));
        builder.AddAttribute(19, "readonly", true);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "field");
        builder.AddMarkupContent(23, "<label>Name</label> ");
        builder.OpenElement(24, "input");
        builder.AddAttribute(25, "class", "input");
        builder.AddAttribute(26, "value", BindConverter.FormatValue(Definition.Name));
        // CreateBinder writes the new text into Definition on the change event.
        // SetUpdatesAttributeName tells the renderer that this handler updates the value
        // attribute, so the DOM value and the render tree stay in step.
        builder.AddAttribute(27, "onchange", EventCallback.Factory.CreateBinder(this, value => Definition.Name = value, Definition.Name));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "field");
        builder.AddMarkupContent(31, "<label>Action</label> ");
        builder.OpenElement(32, "select");
        builder.AddAttribute(33, "class", "input");
        builder.AddAttribute(34, "value", BindConverter.FormatValue(Definition.Action));
        builder.AddAttribute(35, "onchange", EventCallback.Factory.CreateBinder<DidView.GatewayAction>(this, value => Definition.Action = value, Definition.Action));
        builder.SetUpdatesAttributeName("value");
        // Each enum member becomes an option whose value and text are the member name, which the
        // enum binder parses back. The loop reuses the same sequence numbers for every option, as
        // repeated content should.
        foreach (var action in Enum.GetValues<DidView.GatewayAction>())
        {
            builder.OpenElement(36, "option");
            builder.AddAttribute(37, "value", action);
            builder.AddContent(38, action);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // Decoder
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "channel-box");
        builder.AddMarkupContent(42, "<div class=\"channel-title\">Decoder</div>");

        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "field");
        builder.AddMarkupContent(45, "<label>Data Type</label> ");
        builder.OpenElement(46, "select");
        builder.AddAttribute(47, "class", "input");
        builder.AddAttribute(48, "value", BindConverter.FormatValue(Definition.Type));
        // Changing Type also changes what DidModifyRules resolves for the modify field and how
        // DidDecoder reads the bytes.
        builder.AddAttribute(49, "onchange", EventCallback.Factory.CreateBinder<DidView.DataType>(this, value => Definition.Type = value, Definition.Type));
        builder.SetUpdatesAttributeName("value");
        foreach (var type in Enum.GetValues<DidView.DataType>())
        {
            builder.OpenElement(50, "option");
            builder.AddAttribute(51, "value", type);
            builder.AddContent(52, type);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "field");
        builder.AddMarkupContent(56, "<label>Length</label> ");
        builder.OpenElement(57, "input");
        builder.AddAttribute(58, "class", "input");
        builder.AddAttribute(59, "type", "number");
        builder.AddAttribute(60, "value", BindConverter.FormatValue(Definition.Length, CultureInfo.InvariantCulture));
        // Length and Offset are formatted and parsed with the invariant culture so the number
        // input's text round-trips whatever the server culture is.
        builder.AddAttribute(61, "onchange", EventCallback.Factory.CreateBinder(this, value => Definition.Length = value, Definition.Length, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "field");
        builder.AddMarkupContent(65, "<label>Offset</label> ");
        builder.OpenElement(66, "input");
        builder.AddAttribute(67, "class", "input");
        builder.AddAttribute(68, "type", "number");
        builder.AddAttribute(69, "value", BindConverter.FormatValue(Definition.Offset, CultureInfo.InvariantCulture));
        builder.AddAttribute(70, "onchange", EventCallback.Factory.CreateBinder(this, value => Definition.Offset = value, Definition.Offset, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // Modify value
        builder.OpenElement(72, "div");
        builder.AddAttribute(73, "class", "channel-box");
        builder.AddMarkupContent(74, "<div class=\"channel-title\">Modify Value</div>");

        builder.OpenElement(75, "div");
        builder.AddAttribute(76, "class", "field");
        builder.AddMarkupContent(77, "<label>Modify to</label> ");
        builder.OpenElement(78, "input");
        builder.AddAttribute(79, "class", "input");
        builder.AddAttribute(80, "value", BindConverter.FormatValue(Definition.ValueModify));
        // This field is bound on change only; its text is stored as typed, without
        // DidModifyRules.Filter.
        builder.AddAttribute(81, "onchange", EventCallback.Factory.CreateBinder(this, value => Definition.ValueModify = value, Definition.ValueModify));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(83, "div");
        builder.AddAttribute(84, "class", "modal-footer");

        builder.OpenElement(85, "button");
        builder.AddAttribute(86, "class", "btn primary");
        // Each button's click is wrapped as an EventCallback on this component, so the component
        // re-renders after the handler finishes.
        builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        builder.AddContent(88, "Save");
        builder.CloseElement();

        builder.AddMarkupContent(89, " ");

        builder.OpenElement(90, "button");
        builder.AddAttribute(91, "class", "btn");
        builder.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddContent(93, "Cancel");
        builder.CloseElement();

        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }
}
