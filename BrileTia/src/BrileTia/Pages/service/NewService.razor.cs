/*
 * Runs the page where a signed-in user creates a service request. On the first render it checks
 * the session, gets the API client, and then loads the service types and the token balance.
 * Clicking a type starts a new request and shows the form. File buttons attach one base64 file per
 * file type. Send validates the form, compares the balance with the type's price, uploads the
 * request and moves to the created item. The render tree is built by hand from the shared fields
 * currentRequest, tokenInfo, load and showNEW, and the async steps call StateHasChanged
 * themselves.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;
using System.Web;
using BrileTia.Services;
using BrileTia.Shared;

namespace BrileTia.Pages.service { 
[Route("/service-new")]
    public class NewService : ComponentBase
    {

        #region Variables


        /// <summary>
        /// The header shows this empty TokenInfo until GetTokenInfo replaces it; Send compares its
        /// tokeny with the selected type's price.
        /// </summary>
        private ApiService.TokenInfo tokenInfo = new ApiService.TokenInfo();
        /// <summary>
        /// The dialog is two-way bound in BuildRenderTree: the InformationDialog's
        /// OpenDialogChanged callback writes the closed state back here.
        /// </summary>
        private bool _openDialog;
        private MarkupString _dialogMessage;
        [Inject] private FileDialogService fileDialogService { get; set; }
        [Inject] private ApiService api { get; set; }

        #endregion
        /// <summary>
        /// This initial request is never shown, because showNEW starts false; NewRequestForCategory
        /// replaces it before the form appears.
        /// </summary>
        private API.ServiceRequest currentRequest = new API.ServiceRequest();
        #region StandardVariables
/// <summary>
/// Stays null until the first render sets it; every loader and Send call goes through it.
/// </summary>
private API.Client client;
/// <summary>
/// While true, the "Loading..." banner is rendered above the page content.
/// </summary>
private bool load;

private List<API.ServiceType> serviceTypes = new List<API.ServiceType>();

/// <summary>
/// Controls whether the request form column is rendered; it is set by choosing a type and cleared
/// after a successful upload.
/// </summary>
private bool showNEW;

        #endregion


/// <summary>
/// The message is wrapped as MarkupString, so it is rendered as HTML rather than escaped text.
/// Nothing re-renders here; it shows on the next render, which Blazor does after the calling event
/// handler finishes.
/// </summary>
void ShowInformationDialog(string message)
    {
        _dialogMessage = new MarkupString(message);
        _openDialog = true;
    }
    /// <summary>
    /// This runs only on the first render. With an empty session the page leaves for the login page
    /// before any API call. The client must be obtained before Load, because the loaders use it.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
{
    base.OnAfterRender(firstRender);
    if (firstRender)
    {
        if (api.sessionID == "")
        {
            api.navigationManager.NavigateTo("/login");
            return;
        }

        // Extends the session activity by the standard time once the session is known to exist.
        api.RefreshActivity(api.StandardRefreshTime);
        client = api.getClient();
        Load();
    }


}
    #region LoadData


    /// <summary>
    /// Loads the service types and then the token balance through LoadServicetypes.
    /// </summary>
    async void Load()
    {
        await LoadServicetypes();

    }

    #endregion


    #region Readfiles
    /// <summary>
    /// Opens the file picker, stores the chosen file under a name tagged with fileType, and shows
    /// the loading banner while the picker is open.
    /// </summary>
    private async void ReadFile(string fileType)
    {
        load = true;

        var (fileName, fileContent)=await fileDialogService.OpenFileDialog();
        // A null content means nothing was chosen, so the banner is cleared and the request is
        // left unchanged.
        if (fileContent == null) { load = false;StateHasChanged();return; }
        api.RefreshActivity();
        // The content is base64 encoded, so the shown Length grows by four chars per three bytes:
        // a 300-byte file shows Length 400.
        API.ServiceFile file= new API.ServiceFile() {
            Name = "[" + fileType + "] " + fileName, 
            Content = Convert.ToBase64String (fileContent)};
        
        // Only one file is kept per file type. The stored name "[BIN] dump.bin" splits on "]" into
        // "[BIN", which must equal "[" + the type, so "[BIN2" is no BIN file. A match is replaced in
        // place, so the list order stays the same. With no match, the file is appended.
        API.ServiceFile sameTypeFile=currentRequest.Files.Find(f => f.Name.Split ("]")[0] == "[" + fileType);
        if(sameTypeFile==null)
        {
            currentRequest.Files.Add(file);
            load = false;
            StateHasChanged();

        }
        else
        {
            // The banner is cleared before StateHasChanged, so the replaced file and the hidden
            // banner appear in the same render.
            load = false;
            var i=currentRequest.Files.IndexOf(sameTypeFile);
            currentRequest.Files[i] = file;
            StateHasChanged();
        }

    }
    #endregion




    #region FormActions

/// <summary>
/// Starts a fresh request for the chosen type and drops any files and fields entered for an earlier
/// type.
/// </summary>
private void NewRequestForCategory(API.ServiceType serviceType)
    {
        currentRequest = new API.ServiceRequest();
        currentRequest.Type = serviceType.Id;
        // The same ServiceType instance from serviceTypes is kept here, because the type list
        // marks the active item by reference equality.
        currentRequest.Type1=serviceType;
        currentRequest.CreationDate = DateTime.Now;
        // The list starts empty rather than null, so ReadFile's Find and the render's Files.Count
        // can run before any file is loaded.
        currentRequest.Files=new List<API.ServiceFile>();
        api.RefreshActivity();
        showNEW = true;

    }


    /// <summary>
    /// Bound to the form's onsubmit.
    /// </summary>
    private async Task Send()
    {
        // The submit button is also disabled while the form is invalid; this check is repeated in
        // case the submit arrives anyway.
        if ((!IsFormValid()))
        {
            return;
        }
        api.RefreshActivity();
        // With a balance of 5 and a price of 10, the dialog is shown and nothing is uploaded.
        if (tokenInfo.tokeny < currentRequest.Type1.Price)
        {
            ShowInformationDialog("You have not enough tokens in your account, your request can not be processed");
            return;
        }
        load = true;

        // Every request is sent with status "New".
        currentRequest.Status = "New";
        API.ServiceRequest uploadedRequest;
        try
        {
            // On success the server returns the stored request, and its Id is used for navigation.
            uploadedRequest=await client.ApiServiceUploadAsync(api.sessionID, currentRequest);
        }
        catch (Exception e)
        {
            // A request the server refuses (e.g. for the demo user) shows the server's answer.
            load = false;
            ShowInformationDialog(e.Message);
            return;
        }

        load = false;

        // The form is hidden before leaving, so a render between now and the navigation does not
        // show the submitted form.
        showNEW = false;
        StateHasChanged();
        // The relative path resolves against the app base, for example "./service-item/42".
        api.navigationManager.NavigateTo("./service-item/" + uploadedRequest.Id);

    }

#endregion





#region LoadData

/// <summary>
/// The types are loaded first, then the balance; each await finishes before the next call starts.
/// </summary>
private async Task LoadServicetypes()
{


    serviceTypes = await client.ApiServiceTypesAsync(api.sessionID);
    tokenInfo = await GetTokenInfo();
    StateHasChanged();

}



/// <summary>
/// Returns true only when at least one file is loaded, every required text field is non-blank, and
/// Year is positive. BuildRenderTree calls it on every render to enable or disable the submit
/// button.
/// </summary>
private bool IsFormValid()
{

        if(currentRequest.Files==null)
        return false;


        if (currentRequest.Files.Count == 0)
        return false;

            
        if (string.IsNullOrWhiteSpace(currentRequest.EcuProducer))
        return false;
        if (string.IsNullOrWhiteSpace(currentRequest.EcuType))
        return false;
        if (string.IsNullOrWhiteSpace(currentRequest.Microcontroller))
        
            return false;
        if (string.IsNullOrWhiteSpace(currentRequest.PartNumber))
        
            return false;

        if (string.IsNullOrWhiteSpace(currentRequest.SoftNumber))
        
            return false;
        if (string.IsNullOrWhiteSpace(currentRequest.ReadOutBy))
        
            return false;
        if (string.IsNullOrWhiteSpace(currentRequest.VehicleManufacturer))
        
            return false;
        if (string.IsNullOrWhiteSpace(currentRequest.Model))
        
            return false;
        if (string.IsNullOrWhiteSpace(currentRequest.Engine))
        
            return false;
        // A missing or zero Year fails, while 2015 passes.
        if (!currentRequest.Year.HasValue || currentRequest.Year <= 0)
        
            return false;

        if (string.IsNullOrWhiteSpace(currentRequest.Transmition))
        
            return false;
        if (string.IsNullOrWhiteSpace(currentRequest.AdditinalInfo))
        
            return false;





    

    return true;
}


/// <summary>
/// Reads the balance from the Tokeny property of a folder search result, showing the banner around
/// the call.
/// </summary>
private async Task<ApiService.TokenInfo> GetTokenInfo()
{
    api.RefreshActivity();
    load = true;

    StateHasChanged();
    // The request carries the fixed path "NoPATH"; only Tokeny is read from the result.
    API.Folder f=await client.ApiPlikiSearchAsync(api.sessionID, new API.FolderRequest() { Path = "NoPATH" });

    load = false;
    StateHasChanged();

    return new ApiService.TokenInfo() { tokeny = f.Tokeny };
}



    #endregion

/// <summary>
/// Null or short strings are returned unchanged; a 35-char name becomes its first 30 chars plus
/// "...", 33 chars in all.
/// </summary>
string TruncateString(string input, int maxLength = 30)
{
    if (string.IsNullOrEmpty(input) || input.Length <= maxLength)
        return input;

    return input.Substring(0, maxLength) + "...";
}

/// <summary>
/// The icon name is escaped as a path segment so spaces and reserved characters stay in the path;
/// "a b" becomes "a%20b".
/// </summary>
private string ImageName(string icon)
{
    return api.MainApiURL + "/icon/" + Uri.EscapeDataString(icon ?? "");
}


    #region Layout

    /// <summary>
    /// Each element keeps a fixed sequence number, so Blazor's diff matches the same elements
    /// across renders. The numbers inside loops repeat for each item.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<InformationDialog>(0);
        builder.AddAttribute(1, "Message", _dialogMessage);
        builder.AddAttribute(2, "OpenDialog", _openDialog);
        builder.AddAttribute(3, "OpenDialogChanged", EventCallback.Factory.Create<bool>(this, value => { _openDialog = value; }));
        builder.CloseComponent();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "id");
        builder.AddAttribute(7, "class", "disable-text-selection columnMain");
        builder.OpenComponent<Logo>(8);
        builder.CloseComponent();
        // The banner is added only while a load or upload is running; slot 9 is simply absent
        // otherwise.
        if (load)
            builder.AddMarkupContent(9, "<div class=\"load\">Loading...</div>");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "supportMainContainer");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "headerSection");
        builder.AddMarkupContent(14, "<div class=\"menuHeader\">Support</div>");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "tokens");
        builder.AddMarkupContent(17, "<p>Available tokens </p>");
        builder.OpenElement(18, "b");
        builder.AddContent(19, tokenInfo.tokeny);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(20, "<div class=\"actionButtons\"><a class=\"secondaryButton backButton\" href=\"./service\"><i class=\"fa-solid fa-chevron-left\"></i> BACK</a></div>");

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "newServicesMainContainer");

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "menuColumn shortColumn");
        // A null type list renders as an empty menu.
        foreach (var item in serviceTypes ?? new List<API.ServiceType>())
        {
            builder.OpenElement(25, "div");
            // The "active" class is set only on the type whose instance is the request's Type1.
            builder.AddAttribute(26, "class", (currentRequest.Type1 == item ? "active" : "") + " item itemName");
            // Each iteration's item is captured separately, so every click starts a request for
            // its own type.
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NewRequestForCategory(item)));
            builder.OpenElement(28, "img");
            builder.AddAttribute(29, "src", ImageName(item.Icon));
            builder.AddAttribute(30, "alt", item.Description);
            builder.CloseElement();
            builder.AddMarkupContent(31, " ");
            builder.AddContent(32, item.Description);
            builder.CloseElement();
        }
        builder.CloseElement();

        // The form appears only after a type has been chosen.
        if (currentRequest != null && showNEW)
        {
            builder.OpenElement(33, "form");
            builder.AddAttribute(34, "class", "menuColumn wideColumn");
            builder.AddAttribute(35, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, Send));

            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "serviceName");
            builder.AddContent(38, currentRequest.Type1?.Description);
            builder.CloseElement();

            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "row");
            builder.AddMarkupContent(41, "<div class=\"fieldName\"><strong>Description</strong></div>");
            builder.OpenElement(42, "div");
            builder.AddContent(43, currentRequest.Type1?.Description1);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "row");
            builder.AddMarkupContent(46, "<div class=\"fieldName\"><strong>Price</strong></div>");
            builder.OpenElement(47, "div");
            builder.OpenElement(48, "b");
            builder.AddAttribute(49, "class", "price");
            builder.AddContent(50, currentRequest.Type1?.Price);
            builder.CloseElement();
            builder.AddMarkupContent(51, " tokens");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "row");
            builder.AddMarkupContent(54, "<div class=\"fieldName\"><strong>Please Select Files</strong></div>");
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "actions");
            // One button is added per file type of the selected type; a null list gives no
            // buttons.
            foreach (var fileType in currentRequest.Type1.FileTypes ?? new List<string>())
            {
                builder.OpenElement(57, "button");
                builder.AddAttribute(58, "class", "primaryButton");
                // The type "button" keeps these clicks from submitting the form.
                builder.AddAttribute(59, "type", "button");
                builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ReadFile(fileType)));
                builder.AddContent(61, "Load " + fileType);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            if (currentRequest != null && currentRequest.Files.Count > 0)
            {
                builder.OpenElement(62, "div");
                builder.AddAttribute(63, "class", "row");
                builder.AddMarkupContent(64, "<div class=\"fieldName\">Loaded Files</div>");
                builder.OpenElement(65, "div");
                builder.AddAttribute(66, "class", "actions");
                builder.AddAttribute(67, "style", "flex-wrap:wrap");
                foreach (var file in currentRequest.Files)
                {
                    builder.OpenElement(68, "div");
                    builder.AddAttribute(69, "style", "word-break:break-word");
                    builder.AddContent(70, TruncateString(file.Name));
                    builder.AddMarkupContent(71, "<br>Length: ");
                    // This shows the length of the base64 string, not the original byte count.
                    builder.AddContent(72, file.Content?.Length);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            // Each row takes one outer sequence number; AddInputRow numbers its own content from
            // zero inside a region.
            AddInputRow(builder, 73, "ECU Producer", "text", currentRequest.EcuProducer, v => currentRequest.EcuProducer = v);
            AddInputRow(builder, 74, "ECU Type", "text", currentRequest.EcuType, v => currentRequest.EcuType = v);
            AddInputRow(builder, 75, "Microcontroller/Memory Type", "text", currentRequest.Microcontroller, v => currentRequest.Microcontroller = v);
            AddInputRow(builder, 76, "Part Number", "text", currentRequest.PartNumber, v => currentRequest.PartNumber = v);
            AddInputRow(builder, 77, "Soft Number", "text", currentRequest.SoftNumber, v => currentRequest.SoftNumber = v);
            AddInputRow(builder, 78, "Read Out By", "text", currentRequest.ReadOutBy, v => currentRequest.ReadOutBy = v);
            AddInputRow(builder, 79, "Brand", "text", currentRequest.VehicleManufacturer, v => currentRequest.VehicleManufacturer = v);
            AddInputRow(builder, 80, "Model", "text", currentRequest.Model, v => currentRequest.Model = v);
            AddInputRow(builder, 81, "Engine", "text", currentRequest.Engine, v => currentRequest.Engine = v);
            // The invariant culture keeps the number format independent of the user's locale.
            AddInputRow(builder, 82, "Year", "number", currentRequest.Year, v => currentRequest.Year = v, CultureInfo.InvariantCulture);
            AddInputRow(builder, 83, "Transmission", "text", currentRequest.Transmition, v => currentRequest.Transmition = v);
            AddInputRow(builder, 84, "Additional Description", "text", currentRequest.AdditinalInfo, v => currentRequest.AdditinalInfo = v);

            builder.OpenElement(85, "div");
            builder.OpenElement(86, "button");
            builder.AddAttribute(87, "class", "primaryButton");
            builder.AddAttribute(88, "type", "submit");
            // This is re-evaluated on every render, so the button enables as soon as the last
            // required field is filled.
            builder.AddAttribute(89, "disabled", !IsFormValid());
            builder.AddContent(90, "Send To Server");
            builder.CloseElement();
            builder.AddMarkupContent(91, "<div></div>");
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders one labelled input with two-way binding. OpenRegion gives it its own sequence space,
    /// so several rows can reuse the same inner numbers 0 to 10.
    /// </summary>
    private void AddInputRow<T>(RenderTreeBuilder builder, int sequence, string label, string inputType, T value, Action<T> setter, CultureInfo culture = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row");
        // The label is inserted as raw markup, not escaped.
        builder.AddMarkupContent(2, "<div class=\"fieldName\"><strong>" + label + "</strong></div>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "actions");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "flexDiv");
        builder.OpenElement(7, "input");
        builder.AddAttribute(8, "type", inputType);
        // FormatValue turns value into its text form using culture; for a null int?, the value
        // attribute is empty.
        builder.AddAttribute(9, "value", BindConverter.FormatValue(value, culture));
        // CreateBinder parses the changed text back to T with the same culture and passes the
        // result to setter.
        builder.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder(this, setter, value, culture));
        // Marks "value" as changed by the onchange event, so the renderer keeps the DOM value in
        // step with the bound field.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    #endregion

}
}
