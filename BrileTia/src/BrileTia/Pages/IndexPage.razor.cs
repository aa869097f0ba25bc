/*
 * Renders a page at /Index with a bound text input, the latest periodic message and a list of
 * received messages, all fed by two events on the injected ApiService. OnInitializedAsync
 * subscribes lambdas that change the page's fields and call StateHasChanged. It stores them in
 * onMessage and onTime so DisposeAsync can detach exactly the same delegates. A message event
 * appends to messages and clears the input, while a time event replaces lastMessage.
 */
namespace BrileTia.Pages
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;
    using BrileTia.Services;
    
    
    
    [Route("/Index")]
    public class Index : ComponentBase, IAsyncDisposable
    {
        [Inject]
        private ApiService api { get; set; }
        [Inject]
        private NavigationManager NavigationManager { get; set; }
        
        
        private List<string> messages = new List<string>();
        private string messageInput = "";
        string lastMessage = "";
        /// <summary>
        /// Kept as fields because removing an event handler needs the same delegate instance that
        /// was added; a fresh lambda in DisposeAsync would not detach anything.
        /// </summary>
        EventHandler<string> onMessage, onTime;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<h1>Local connection via signalR</h1>\n\n");

            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "row");

            // Echo test column
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "col");
            builder.AddMarkupContent(5, "<h2>Message echo test</h2>\n        ");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "form-group");
            builder.OpenElement(8, "label");
            builder.AddMarkupContent(9, "\n                message:\n                ");
            builder.OpenElement(10, "input");
            builder.AddAttribute(11, "size", "50");
            builder.AddAttribute(12, "value", BindConverter.FormatValue(messageInput));
            // Two-way binding: the change event writes the input text back into messageInput.
            // SetUpdatesAttributeName tells the renderer that this handler updates the value
            // attribute, so the DOM value and the field stay in step.
            builder.AddAttribute(13, "onchange", EventCallback.Factory.CreateBinder(this, value => messageInput = value, messageInput));
            builder.SetUpdatesAttributeName("value");
            // These four closes end, in order, the input, the label, the form-group div and the
            // echo column div.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(14, "\n    ");

            // Periodic server message column
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "col");
            builder.AddMarkupContent(17, "<h2>Peridical message from server</h2>\n        ");
            builder.OpenElement(18, "p");
            builder.AddMarkupContent(19, "\n            This is last message ");
            builder.OpenElement(20, "b");
            builder.AddContent(21, lastMessage);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.AddMarkupContent(22, "\n\n<hr>\n\n");

            builder.OpenElement(23, "ul");
            builder.AddAttribute(24, "id", "messagesList");
            // Every item reuses sequence numbers 25 and 26, and without keys the renderer matches
            // list items by position, so an appended message adds one li at the end.
            foreach (var message in messages)
            {
                builder.OpenElement(25, "li");
                builder.AddContent(26, message);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Handlers are attached on every init and detached in DisposeAsync, so the service does
        /// not keep a page alive after it is left.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            api.SignalRMessage += onMessage = (o, m) =>
            {
                messages.Add(m);
                messageInput = "";
                StateHasChanged();
            };

            api.SignalRTime += onTime = (o, m) =>
            {
                lastMessage = m;
                StateHasChanged();
            };
        }

        public async ValueTask DisposeAsync()
        {
            api.SignalRMessage -= onMessage;
            api.SignalRTime -= onTime;
        }
    }
}
