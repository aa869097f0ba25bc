/*
 * Looks up a Bosch controller by product number and shows its formula, the other controllers that
 * share that formula, and a browsable file-store folder. Load fetches the controller, then the
 * formula list, then runs a file-store search for the same product number, and stores the results
 * in sterownikBosch, sterownikBosches and folder for BuildRenderTree to draw. The paths list works
 * as a navigation stack: Load empties it, LoadNeoDatabaseFiles pushes each new path, and
 * NavigateBack pops it. LoadNeoDatabaseFiles uses _client, which is only assigned in
 * OnAfterRender, so it relies on the page having rendered at least once.
 */
using API;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.Extensions.Logging;
using BrileTia.Pages.plikiServer;
using BrileTia.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BrileTia.Pages.calculator
{
    /// <summary>
    /// The page markup is built by hand in BuildRenderTree below instead of being written as
    /// markup.
    /// </summary>
    [Route("/bosch-controller")]
    public class Bosch : ComponentBase
    {
        [Inject]
        private InformationDialogService informationDialogService { get; set; }

        [Inject]
        private ILogger<Bosch> logger { get; set; }

        [Inject]
        private ApiService api { get; set; }

        /// <summary>
        /// Filled by the search input's change binding and by OnSelectOther. Load sends it to both
        /// the controller lookup and the file search.
        /// </summary>
        public string productNumber = "";
        /// <summary>
        /// Null while a Load is in progress and after a lookup that returns null. The render reads
        /// it with ?., so both cases show empty cells.
        /// </summary>
        public SterownikBosch sterownikBosch = new SterownikBosch();
        /// <summary>
        /// Passed to Virtualize as Items. Replaced with a new list rather than cleared in place.
        /// </summary>
        public List<SterownikBosch> sterownikBosches = new List<SterownikBosch>();

        /// <summary>
        /// Result of the latest file-store request. A blank path replaces it with an empty Folder
        /// and makes no request.
        /// </summary>
        private Folder folder = new Folder();

        /// <summary>
        /// Stack of visited paths. After a Load its first entry is the searched product number. A
        /// path that is already anywhere in the list is not pushed again.
        /// </summary>
        private List<string> paths = new List<string>();

        /// <summary>
        /// While true, the render shows the Loading... banner.
        /// </summary>
        public bool load = false;

        /// <summary>
        /// Reassigned after every render, and used only by LoadNeoDatabaseFiles.
        /// </summary>
        private Client _client;

        protected override void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);

            // The session check and activity refresh run only on the first render. NavigateTo does
            // not stop this method, so RefreshActivity still runs for an empty session.
            if (firstRender)
            {
                if (api.sessionID == "")
                {
                    api.navigationManager.NavigateTo("/login");
                }

                api.RefreshActivity();
            }

            _client = api.getClient();
        }

        protected override async Task OnInitializedAsync()
        {
        }

        /// <summary>
        /// Called by the close button. It empties the result fields but leaves productNumber, paths
        /// and folder unchanged.
        /// </summary>
        public void Clean()
        {
            sterownikBosches = new List<SterownikBosch>();
            sterownikBosch = new SterownikBosch();
        }

        public async Task Load()
        {
            logger.LogInformation("Loading bosch info for {productNubmer}", productNumber);
            Client client = api.getClient();
            // Old results are cleared and a render is forced before any await, so the banner
            // appears and stale data disappears while the requests run.
            sterownikBosches = new List<SterownikBosch>();
            sterownikBosch = null;
            load = true;
            StateHasChanged();
            try
            {
                api.RefreshActivity();
                sterownikBosch = await client.ApiSterownikBoshAsync(productNumber, api.sessionID);

                // A null result skips the formula lookup, so the list of other controllers stays
                // empty. The file search still runs.
                if (sterownikBosch != null)
                {
                    logger.LogInformation("Loaded bosch info for {productNubmer}, formula: {formula}", sterownikBosch.ProductNumber, sterownikBosch.Formula);
                    sterownikBosches = await client.ApiSterownikBoshByFormulaAsync(sterownikBosch.Formula, api.sessionID);
                }

                // Resetting the stack makes the product number the root that NavigateBack returns
                // to.
                paths = new List<string>();

                // isSearching true selects the search endpoint instead of a plain folder listing.
                await LoadNeoDatabaseFiles(productNumber, true);
            } catch (Exception exc)
            {
                logger.LogError(exc, "Loading bosch info for {productNubmer} failed", productNumber);
                informationDialogService.ShowInformationDialog(exc.Message);
            }

            // Reached whether or not a request threw, because every exception is caught above and
            // shown. The loading marker is therefore always cleared.
            load = false;
            StateHasChanged();
        }

        /// <summary>
        /// Not guarded by its own try. Failures are caught only when it is called from Load, and
        /// not when it is called from NavigateBack or the folder callback.
        /// </summary>
        private async Task LoadNeoDatabaseFiles(string path, bool? isSearching = false)
        {
            // Demo users get a dialog, and the method returns before paths or folder change.
            if (api.Session.User.Demo == true)
            {
                informationDialogService.ShowInformationDialog("Demo version does not allow to execute this action.");
                return;
            }

            // The path is pushed before the request. If the request throws, the path stays on the
            // stack.
            if (!paths.Contains(path))
            {
                paths.Add(path);
            }
            var requestModel = new FolderRequest() { Path = path };
            // A blank path, for example an empty product number, gives an empty folder with no
            // request.
            if (string.IsNullOrWhiteSpace(path))
            {
                folder = new();
            }
            else if (isSearching == true)
            {
                folder = await _client.ApiPlikiSearchAsync(api.sessionID, requestModel);
            }
            else
            {
                folder = await _client.ApiPlikiFolderAsync(api.sessionID, requestModel);
            }
        }

        /// <summary>
        /// Overwriting the field also updates the search box. Load then runs the full lookup for
        /// the clicked controller.
        /// </summary>
        private async Task OnSelectOther(string productNumber)
        {
            this.productNumber = productNumber;

            await Load();
        }

        /// <summary>
        /// Example: paths ["P","P/A","P/A/B"] pops to ["P","P/A"] and lists "P/A" as a folder.
        /// Popping again leaves ["P"], so Count is 1 and "P" is searched again rather than listed.
        /// </summary>
        private async Task NavigateBack()
        {
            // With one entry or none there is nothing to return to. The render also hides the
            // button in that case.
            if (paths.Count <= 1) return;

            paths.RemoveAt(paths.Count - 1);
            await LoadNeoDatabaseFiles(paths.Last(), paths.Count == 1 );
        }

        /// <summary>
        /// The sequence numbers are fixed constants tied to each position in the code. Blazor's
        /// diffing depends on them staying stable across renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "disable-text-selection columnMain");
            builder.OpenComponent<Logo>(2);
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\n    ");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "neoDatabaseBox");
            builder.AddMarkupContent(6, "<div class=\"headerSection\"><div class=\"menuHeader\">Bosch ECU Browser</div></div>");
            if (load)
            {
                builder.AddMarkupContent(7, "<div class=\"load\">Loading...</div>");
            }
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "neoDatabase");
            builder.AddMarkupContent(10, "<div style=\"padding-bottom:1rem\"><a class=\"secondaryButton\" href=\"/calculator\" style=\"text-decoration:none\"><i class=\"fa-solid fa-chevron-left\"></i>BACK\n                </a></div>\n\n            ");

            builder.OpenElement(11, "form");
            builder.AddAttribute(12, "class", "searchInput");
            // Submitting the form, with the Enter key or the search button, calls Load with the
            // current productNumber.
            builder.AddAttribute(13, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, Load));
            builder.OpenElement(14, "input");
            builder.AddAttribute(15, "type", "text");
            builder.AddAttribute(16, "placeholder", "Enter product number");
            builder.AddAttribute(17, "name", "Product number");
            builder.AddAttribute(18, "autofocus");
            builder.AddAttribute(19, "value", BindConverter.FormatValue(productNumber));
            // The binder writes productNumber on the change event, so the value updates when the
            // input commits and not on every keystroke.
            builder.AddAttribute(20, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => productNumber = value, productNumber));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(21, "\n                ");
            builder.OpenElement(22, "button");
            builder.AddAttribute(23, "class", "closeButton");
            builder.AddAttribute(24, "type", "button");
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Clean));
            builder.AddMarkupContent(26, "<i class=\"fa fa-close\"></i>");
            builder.CloseElement();
            builder.AddMarkupContent(27, "\n                ");
            builder.AddMarkupContent(28, "<button class=\"searchButton\" type=\"submit\"><i class=\"fa fa-search\"></i></button>");
            builder.CloseElement();
            builder.AddMarkupContent(29, "\n\n            ");

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "sterownikInfo");
            builder.AddAttribute(32, "style", "padding:0");
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "infoTable");
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "row");
            builder.AddMarkupContent(37, "<div>\n                            Product number\n                        </div>\n                        ");
            builder.OpenElement(38, "div");
            builder.AddContent(39, sterownikBosch?.ProductNumber);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(40, "\n                    ");
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "row");
            builder.AddMarkupContent(43, "<div>\n                            ECU Type\n                        </div>\n                        ");
            builder.OpenElement(44, "div");
            builder.AddContent(45, sterownikBosch?.Formula);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(46, "\n            ");

            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "rowExtended");
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "databaseExplorer");
            builder.AddMarkupContent(51, "<div class=\"actionButtons\">\n                        Other ECU with the same ECU Type\n                    </div>\n\n                    ");
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "contentList");

            // Each item is a clickable row. A click loads that controller's product number in
            // place of the current one.
            RenderFragment<SterownikBosch> itemTemplate = item => itemBuilder =>
            {
                itemBuilder.OpenElement(57, "div");
                itemBuilder.AddAttribute(58, "class", "databaseItem");
                itemBuilder.AddAttribute(59, "style", "margin-bottom:1.5rem");
                itemBuilder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSelectOther(item.ProductNumber)));
                itemBuilder.OpenElement(61, "span");
                itemBuilder.AddContent(62, item.ProductNumber);
                itemBuilder.CloseElement();
                itemBuilder.CloseElement();
            };

            // Virtualize renders only the rows in view, so a long formula list does not produce
            // one element per controller.
            builder.OpenComponent<Virtualize<SterownikBosch>>(54);
            builder.AddAttribute(55, "Items", sterownikBosches);
            builder.AddAttribute(56, "ChildContent", itemTemplate);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(63, "\n\n                ");

            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "databaseExplorer");
            builder.OpenElement(66, "div");
            builder.AddAttribute(67, "class", "actionButtons");
            // The back button appears only when the stack holds more than the root entry.
            if (paths.Count > 1)
            {
                builder.OpenElement(68, "button");
                builder.AddAttribute(69, "class", "destructiveButton backButton");
                builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateBack));
                builder.AddMarkupContent(71, "<i class=\"fa-solid fa-chevron-left\"></i>BACK");
                builder.CloseElement();
            }
            builder.AddMarkupContent(72, "                            Neo Database\n                        ");
            builder.CloseElement();
            builder.AddMarkupContent(73, "\n                        ");
            builder.OpenComponent<NeoDatabaseList>(74);
            // Folders opened from the child list are loaded as plain listings (isSearching false)
            // and pushed onto paths.
            builder.AddAttribute(75, "OnFolderSelect", EventCallback.Factory.Create<string>(this, path => LoadNeoDatabaseFiles(path, false)));
            builder.AddAttribute(76, "Folder", folder);
            // Lets the child replace folder directly, together with the Folder value passed in
            // above.
            builder.AddAttribute(77, "FolderChanged", EventCallback.Factory.Create<Folder>(this, value => folder = value));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }


}
