/*
 * Renders a modal dialog by hand with a RenderTreeBuilder, showing a type-specific icon, a title,
 * a message and a single footer button. It draws nothing while Visible is false and never changes
 * Visible itself, so the parent must hide it from its OnClose or OnCancel handler. ShowCancel
 * chooses whether that button is Cancel, which forwards to OnCancel, or OK, which goes through
 * Close to OnClose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Threading.Tasks;

namespace BrileTia.Pages.diagnosticgateway
{
    public class ModalDialog : ComponentBase
    {
        [Parameter]
        public bool Visible { get; set; }
        [Parameter]
        public string Title { get; set; } = "";
        [Parameter]
        public string Message { get; set; } = "";
        [Parameter]
        public ModalType Type { get; set; }
        [Parameter]
        public bool ShowCancel { get; set; }
        [Parameter]
        public EventCallback OnCancel { get; set; }
        [Parameter]
        public EventCallback OnClose { get; set; }

        private async Task Close()
        {
            // With no OnClose handler bound, the OK button does nothing.
            if (OnClose.HasDelegate)
            {
                await OnClose.InvokeAsync();
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (Visible)
            {
                // Sequence numbers are fixed per code position, not per element emitted, so
                // Blazor's diff can match elements across renders; each branch below uses its own
                // numbers.
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "modal-overlay");
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "modal-content modal-dialog");
                // Stops click events inside the dialog box from bubbling to the overlay and other
                // ancestors.
                builder.AddEventStopPropagationAttribute(4, "onclick", true);
                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "modal-header");

                // Icons use Font Awesome classes; a Type outside these four values renders the
                // header with only the title.
                if(Type == ModalType.Info)
                {
                    builder.AddMarkupContent(7, "<i class=\"fa-solid fa-circle-info\"></i>");
                }
                else if(Type == ModalType.Warning)
                {
                    builder.AddMarkupContent(8, "<i class=\"fa-solid fa-triangle-exclamation\"></i>");
                }
                else if(Type == ModalType.Error)
                {
                    builder.AddMarkupContent(9, "<i class=\"fa-solid fa-circle-xmark\"></i>");
                }
                else if(Type == ModalType.Busy)
                {
                    builder.AddMarkupContent(10, "<i class=\"fa-solid fa-spinner fa-spin\"></i>");
                }

                builder.OpenElement(11, "span");
                builder.AddContent(12, Title);
                builder.CloseElement();
                builder.CloseElement();
                // Whitespace text nodes between header, body and footer.
                builder.AddMarkupContent(13, "\r\n\r\n            ");
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "modal-body modal-dialog-body");
                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "class", "modal-message");
                // AddContent writes the message as text, so any markup in it is shown literally.
                builder.AddContent(18, Message);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(19, "\r\n\r\n            ");
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "modal-footer");

                // Only one button is rendered: Cancel calls OnCancel directly and does not pass
                // through Close, so OnClose does not fire on cancel.
                if(ShowCancel)
                {
                    builder.OpenElement(22, "button");
                    builder.AddAttribute(23, "class", "btn");
                    builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
                    builder.AddMarkupContent(25, "\r\n                        Cancel\r\n                    ");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(26, "button");
                    builder.AddAttribute(27, "class", "btn primary");
                    builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
                    builder.AddMarkupContent(29, "\r\n                        OK\r\n                    ");
                    builder.CloseElement();
                } 

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }

    }
}
