/*
 * Shows the signed-in user's service requests as a clickable list, with the available token count
 * in the header. Nothing loads until after the first render. At that point OnAfterRender sends a
 * user with an empty sessionID to /login; otherwise it gets a client from ApiService and starts
 * LoadRequests, which fetches the list and then the token count. The shared load flag shows a
 * Loading banner while calls run, and each call touches ApiService.RefreshActivity first. Clicking
 * a row opens that request's own page, and the Refresh button reruns LoadRequests.
 */
using API;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Text.Json;
using Microsoft.AspNetCore.Components.Forms;

namespace BrileTia.Pages.service
{
    [Route("/service")]
    public class Service : ComponentBase
    {
        /// <summary>
        /// Null until the first render obtains it, so LoadRequests must not run before
        /// OnAfterRender has set it.
        /// </summary>
        private API.Client client = null;
        /// <summary>
        /// Drives the Loading banner; LoadRequests and GetTokenInfo set and clear it around their
        /// server calls.
        /// </summary>
        bool load = false;
        [Inject]
        private NavigationManager navigationManager { get; set; }
        [Inject]
        private ApiService api { get; set; }
        private ApiService.TokenInfo tokenInfo = new ApiService.TokenInfo();

        /// <summary>
        /// Only the first render starts loading, so later renders caused by StateHasChanged do not
        /// fetch again.
        /// </summary>
        protected override void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            if (firstRender)
            {
                if (api.sessionID == "")
                {
                    api.navigationManager.NavigateTo("/login", false);
                }
                else
                {
                    // Uses the service's standard refresh time here, while the later calls use the
                    // overload without an argument.
                    api.RefreshActivity(api.StandardRefreshTime);
                    client = api.getClient();
                    Load();
                }
                
            }
        }

        /// <summary>
        /// OnAfterRender is synchronous and cannot await, so this async void wrapper starts
        /// LoadRequests without the caller waiting for it.
        /// </summary>
        async void Load()
        {
            await LoadRequests();
        }

        #region Support
        List<ServiceRequest> requests = new List<ServiceRequest>();

        /// <summary>
        /// Fetches the request list, then the token count. GetTokenInfo switches load off when it
        /// finishes, and the flag is cleared again here before the final render, so the banner ends
        /// hidden. Also bound to the Refresh button.
        /// </summary>
        async Task LoadRequests()
        {
            api.RefreshActivity();
            load = true;
            StateHasChanged();
            // A null result is tolerated, because BuildRenderTree skips the list when requests is
            // null.
            requests = await client.ApiServicesAsync(api.sessionID);
            tokenInfo = await GetTokenInfo();
            load = false;
            StateHasChanged();
        }

        async Task<ApiService.TokenInfo> GetTokenInfo()
        {
            api.RefreshActivity();
            load = true;
            StateHasChanged();
            // The token count comes from the Tokeny field of a folder search result; the path sent
            // is a fixed string.
            var folder = await client.ApiPlikiSearchAsync(api.sessionID, new API.FolderRequest() { Path = "NoPATH" });
            load = false;
            StateHasChanged();
            return new ApiService.TokenInfo() { tokeny = folder.Tokeny };
        }

        void SelectRequest(ServiceRequest item)
        {
            // Relative path with the request Id appended, matching the /service-item/{Id:int}
            // route of the detail page.
            navigationManager.NavigateTo("./service-item/"+item.Id.ToString(), false);
        }
        #endregion

        /// <summary>
        /// Sequence numbers are fixed literals for each source position so Blazor's diff can match
        /// frames between renders; every item in the loop reuses the same numbers 26 to 54.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id");
            builder.AddAttribute(2, "class", "disable-text-selection columnMain");
            builder.OpenComponent<Logo>(3);
            builder.CloseComponent();
            if (load)
            {
                builder.AddMarkupContent(4, "<div class=\"load\">Loading...</div>");
            }

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "supportMainContainer");

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "headerSection");
            builder.AddMarkupContent(9, "<div class=\"menuHeader\">Support</div>\n            ");
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "tokens");
            builder.AddMarkupContent(12, "<p>Available tokens </p>\n                ");
            builder.OpenElement(13, "b");
            builder.AddContent(14, tokenInfo.tokeny);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(15, "\n\n        ");

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "actionButtons");
            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "class", "primaryButton");
            // The method group becomes a Task-returning callback, so Blazor awaits LoadRequests
            // and re-renders when it completes.
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadRequests));
            builder.AddContent(21, "Refresh");
            builder.CloseElement();
            builder.AddMarkupContent(22, "\n            ");
            builder.AddMarkupContent(23, "<a class=\"primaryButton\" href=\"./service-new\">New request</a>");
            builder.CloseElement();

            if (requests != null)
            {
                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "serviceItemsList");
                foreach (var item in requests)
                {
                    builder.OpenElement(26, "div");
                    builder.AddAttribute(27, "class", "serviceItem");
                    // Each iteration captures its own item, so every row navigates to the request
                    // it shows.
                    builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectRequest(item)));

                    builder.OpenElement(29, "div");
                    builder.AddAttribute(30, "class", "itemType");
                    builder.AddContent(31, item.Type);
                    builder.CloseElement();
                    builder.AddMarkupContent(32, "\n                        ");

                    builder.OpenElement(33, "div");
                    builder.AddAttribute(34, "class", "itemInfo");
                    builder.OpenElement(35, "div");
                    builder.AddAttribute(36, "class", "itemHeader");
                    builder.AddMarkupContent(37, "\n                                Status: ");
                    builder.AddContent(38, item.Status);
                    builder.AddContent(39, ", Created: ");
                    // CreationDate is nullable and .Value throws if a request arrives without one;
                    // the format is year-month-day with 24-hour time.
                    builder.AddContent(40, item.CreationDate.Value.ToString("yyyy-MM-dd HH:mm"));
                    builder.CloseElement();
                    builder.AddMarkupContent(41, "\n                            ");
                    builder.OpenElement(42, "div");
                    builder.AddAttribute(43, "class", "itemDescription");
                    builder.AddContent(44, item.VehicleManufacturer);
                    builder.AddContent(45, " ");
                    builder.AddContent(46, item.Model);
                    builder.AddContent(47, " - ");
                    builder.AddContent(48, item.PartNumber);
                    builder.AddContent(49, item.Vin);
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.AddMarkupContent(50, "\n\n                        <div class=\"spacer\"></div>\n                        ");
                    builder.OpenElement(51, "div");
                    builder.AddAttribute(52, "class", "commentsIcon");
                    builder.AddMarkupContent(53, "<img src=\"./assets/ikonki/msg.png\">\n                            ");
                    // Number of comments on the request, shown beside the message icon; Comments
                    // must not be null.
                    builder.AddContent(54, item.Comments.Count);
                    builder.CloseElement();

                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
