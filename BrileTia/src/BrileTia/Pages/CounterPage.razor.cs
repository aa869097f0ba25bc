/*
 * Renders a heading, a paragraph showing a count and a button at the /counter route. Each button
 * click runs IncrementCount, and the component then renders again with the new count.
 */
namespace BrileTia.Pages
{
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Web;

    [Route("/counter")]
    public class Counter : ComponentBase
    {
        private int currentCount = 0;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<h1>Counter</h1>\n\n");

            builder.OpenElement(1, "p");
            builder.AddContent(2, "Current count: ");
            builder.AddContent(3, currentCount);
            builder.CloseElement();

            builder.AddMarkupContent(4, "\n\n");

            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "class", "btn btn-primary");
            // Creating the callback with this as receiver makes Blazor render this component again
            // after IncrementCount returns, so no StateHasChanged call is needed.
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, IncrementCount));
            builder.AddContent(8, "Click me");
            builder.CloseElement();
        }

        private void IncrementCount()
        {
            currentCount++;
        }
    }
}
