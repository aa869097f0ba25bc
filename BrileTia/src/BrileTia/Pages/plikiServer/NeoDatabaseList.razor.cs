/*
 * Blazor component that lists folder files and lets a non-demo user download a priced file after
 * confirming it. OpenFileDownloadDialog stores the chosen file and path and opens a confirmation
 * dialog that shows the price. DownloadFile then sends the request through the API client, shows
 * the server's message, subtracts the price from the folder's tokens and passes the changed folder
 * to the parent through FolderChanged. The client is only created after the first render, so it is
 * null before that.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace BrileTia.Pages.plikiServer;

public partial class NeoDatabaseList : ComponentBase
{
    [Parameter]
    public API.Folder Folder { get; set; }

    [Parameter]
    public EventCallback<API.Folder> FolderChanged { get; set; }

    [Parameter]
    public EventCallback<string> OnFolderSelect { get; set; }

    private bool _openInformationDialog;
    private MarkupString _informationDialogMessage;

    [Inject]
    private BrileTia.Services.InformationDialogService informationDialogService { get; set; }

    [Inject]
    private ApiService api { get; set; }

    private API.Client _client;

    private API.FileDefinition _selectedFile;

    private string _selectedPath;
    private bool _openDialog;

    /// <summary>
    /// Strips a leading "/files" from a non-blank Path, e.g. "/files/a/b.txt" becomes "/a/b.txt".
    /// Any other Path is returned unchanged, and a blank Path falls back to Name.
    /// </summary>
    private string FilePath(API.FileDefinition file)
    {
        if (!string.IsNullOrWhiteSpace(file.Path))
        {
            if (file.Path.StartsWith("/files"))
            {
                return file.Path.Substring(6);
            }

            return file.Path;
        }
        
        return file.Name;
    }

    protected override void OnAfterRender(bool firstRender)
    {
        if (firstRender)
        {
            _client = api.getClient();
        }
    }

    /// <summary>
    /// The price is read with a null-conditional, so before any file is selected it renders as
    /// empty.
    /// </summary>
    private MarkupString _dialogMessage => new MarkupString($"<span>Downloading this file will cost <b class=\"filePrice\">{_selectedFile?.Price}</b> token(s).</span> <span>Do you want to proceed?</span>");

    private void ShowInformationDialog(string message)
    {
        // The message is HTML-encoded, so server text shows as plain text rather than markup.
        _informationDialogMessage = new MarkupString(System.Net.WebUtility.HtmlEncode(message));
        _openInformationDialog = true;
    }
    
    private async Task<API.FileRequst> SendFile(API.FileRequst req)
    {
        api.RefreshActivity();
        var resp = await _client.ApiPlikiFileAsync(api.sessionID, req);
        StateHasChanged();
        return resp;
    }
    
    private async void DownloadFile()
    {
        try
        {
            var request = new API.FileRequst()
            {
                Path = _selectedPath,
                File = _selectedFile.File,
                Definition = _selectedFile
            };

            var resp = await SendFile(request);

            ShowInformationDialog(resp.Message);

            // The price is only deducted after the call returns; if it throws, the catch skips
            // this step.
            Folder.Tokeny -= _selectedFile.Price;

            await FolderChanged.InvokeAsync(Folder);
            
            StateHasChanged();
            
            CloseDialog();
        }
        catch (System.Exception)
        {
            ShowInformationDialog("An error occurred while sending file.");
            CloseDialog();
        }
    }
    
    private void OpenFileDownloadDialog(string path, API.FileDefinition definition)
    {
        if (api.Session.User.Demo == true)
        {
            informationDialogService.ShowInformationDialog("Demo version does not allow to execute this action.");
            return;
        }
        
        _selectedFile = definition;
        _selectedPath = path;

        // Drops the file name and the leading empty segment, e.g. "/files/a/b.txt" gives
        // "files/a".
        if (!string.IsNullOrWhiteSpace(definition.Path))
        {
            var parts = definition.Path.Split('/').ToList();

            parts.RemoveAt(parts.Count - 1);
            
            parts.RemoveAt(0);

            _selectedPath = string.Join("/", parts);
        }

        _openDialog = true;
        StateHasChanged();
    }
    
    private void CloseDialog()
    {
        _openDialog = false;
        StateHasChanged();
    }
}
