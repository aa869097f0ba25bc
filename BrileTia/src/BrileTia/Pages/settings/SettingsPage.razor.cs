/*
 * Settings page where a signed-in user changes their email or password and sees their token count.
 * On first render it sends a user with an empty session ID to the login page. Otherwise it
 * refreshes activity, creates the API client and loads the token count. Saving a field only opens
 * a confirmation dialog after a local check. Confirming sends the request, then either shows the
 * server message in a browser alert or copies the new value into the cached session user, and
 * finally clears the field and closes the dialog and edit mode.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System.Net.Mail;
using System.Threading.Tasks;


namespace BrileTia.Pages.settings
{


    public partial class SettingsPage : ComponentBase
    {
        [Inject]
        private IJSRuntime jsRuntime { get; set; }
        [Inject]
        private ApiService api { get; set; }
        /// <summary>
        /// Null until the first render passes the session check, and every API call here uses it.
        /// </summary>
        private API.Client _client;

        private string _email = "";
        private string _password = "";
        private bool _load = false;
        private bool _editModePassword = false;
        private bool _editModeEmail = false;
        private bool _openDialogPassword = false;
        private bool _openDialogEmail = false;
        public int? Tokens;

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Setup runs once per component instance, and no call is made without a session.
            if (firstRender)
            {
                if (api.sessionID == "")
                {
                    api.navigationManager.NavigateTo("/login");
                    return;
                }
                api.RefreshActivity(api.StandardRefreshTime);
                _client = api.getClient();
                await GetTokenInfo();
            }
        }

        private async Task GetTokenInfo()
        {
            api.RefreshActivity();
            _load = true;
            // Changes made from an after-render callback do not trigger a re-render, so the
            // spinner must be requested explicitly.
            StateHasChanged();
            // A search with a fixed path, used here only to read the token count from the result.
            var folder = await _client.ApiPlikiSearchAsync(api.sessionID, new API.FolderRequest { Path = "NoPATH" });
            _load = false;
            Tokens = folder.Tokeny;
            StateHasChanged();
        }

        private void OnSaveEmail()
        {
            if (string.IsNullOrWhiteSpace(_email) || !IsValidEmail(_email))
                return;

            _openDialogEmail = true;
        }
        private static bool IsValidEmail(string email)
        {
            var trimmed = email.Trim();
            if (trimmed.EndsWith('.')) return false;

            try
            {
                var addr = new MailAddress(email);
                return addr.Address == trimmed;
            }
            catch
            {
                return false;
            }
        }

        private async Task ConfirmDialogEmail()
        {
            _load = true;
            var response = await _client.ApiUserChangeEmailAsync(api.sessionID, new API.ChangeEmailRequest { Email = _email });
            if (response.Ok != true)
            {
                await jsRuntime.InvokeVoidAsync("alert", response.Message);
            }
            else
            {
                // The cached session is updated only after the server reports success.
                api.Session.User.Email = _email;
            }
            _load = false;
            // The field is cleared and the dialog closed whether or not the change succeeded.
            CloseDialogEmail();
        }

        private void CloseDialogEmail()
        {
            _email = "";
            _openDialogEmail = false;
            _editModeEmail = false;
        }

        private void OnSavePassword()
        {
            if (string.IsNullOrWhiteSpace(_password))
                return;

            _openDialogPassword = true;
        }

        private async Task ConfirmDialogPassword()
        {
            _load = true;
            var response = await _client.ApiUserChangePasswordAsync(api.sessionID, new API.ChangePasswordRequest { Password = _password });
            if (response.Ok != true)
            {
                await jsRuntime.InvokeVoidAsync("alert", response.Message);
            }
            else
            {
                // Same as the email path: the session copy changes only on a successful response.
                api.Session.User.Password = _password;
            }
            _load = false;
            CloseDialogPassword();
        }

        private void CloseDialogPassword()
        {
            _password = "";
            _openDialogPassword = false;
            _editModePassword = false;
        }
    }

}
