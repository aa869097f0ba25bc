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

        /// <summary>
        /// Without a bound OnClose the OK button does nothing and the dialog stays visible, since
        /// Visible is owned by the parent.
        /// </summary>
        private async Task Close()
        {
            if (OnClose.HasDelegate)
            {
                await OnClose.InvokeAsync();
            }
        }

        /// <summary>
        /// Sequence numbers are fixed per source position, so the diff matches attributes and
        /// elements across renders; reusing or reordering them would mix up the previous tree.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            if (Visible)
            {
                __builder.OpenElement(0, "div");
                __builder.AddAttribute(1, "class", "modal-overlay");
                __builder.OpenElement(2, "div");
                __builder.AddAttribute(3, "class", "modal-content modal-dialog");
                // Stops clicks inside the dialog from bubbling to the overlay, so a click on the
                // content never reaches an overlay handler.
                __builder.AddEventStopPropagationAttribute(4, "onclick", true);
                __builder.OpenElement(5, "div");
                __builder.AddAttribute(6, "class", "modal-header");

                // At most one icon is emitted; a Type outside these four values renders a header
                // with the title only.
                if(Type == ModalType.Info)
                {
                    __builder.AddMarkupContent(7, "<i class=\"fa-solid fa-circle-info\"></i>");
                }
                else if(Type == ModalType.Warning)
                {
                    __builder.AddMarkupContent(8, "<i class=\"fa-solid fa-triangle-exclamation\"></i>");
                }
                else if(Type == ModalType.Error)
                {
                    __builder.AddMarkupContent(9, "<i class=\"fa-solid fa-circle-xmark\"></i>");
                }
                else if(Type == ModalType.Busy)
                {
                    __builder.AddMarkupContent(10, "<i class=\"fa-solid fa-spinner fa-spin\"></i>");
                }

                __builder.OpenElement(11, "span");
                // AddContent encodes the text, so markup in Title or Message shows as literal
                // characters.
                __builder.AddContent(12, Title);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(13, "\r\n\r\n            ");
                __builder.OpenElement(14, "div");
                __builder.AddAttribute(15, "class", "modal-body modal-dialog-body");
                __builder.OpenElement(16, "div");
                __builder.AddAttribute(17, "class", "modal-message");
                __builder.AddContent(18, Message);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(19, "\r\n\r\n            ");
                __builder.OpenElement(20, "div");
                __builder.AddAttribute(21, "class", "modal-footer");

                // Only one button is ever shown: Cancel when ShowCancel is true, otherwise OK, so
                // a cancelable dialog has no OK and vice versa.
                if(ShowCancel)
                {
                    __builder.OpenElement(22, "button");
                    __builder.AddAttribute(23, "class", "btn");
                    __builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
                    __builder.AddMarkupContent(25, "\r\n                        Cancel\r\n                    ");
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(26, "button");
                    __builder.AddAttribute(27, "class", "btn primary");
                    __builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
                    __builder.AddMarkupContent(29, "\r\n                        OK\r\n                    ");
                    __builder.CloseElement();
                } 

                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }

    }
}
