/*
 * Serves the login page at both "/login" and the site root, building its form, dialogs, optional
 * information panel and survey dialog by hand in BuildRenderTree. After the first render it checks
 * the session, obtains the API client and prefills the form from an encrypted local file.
 * Submitting runs LoginUser, which swaps the typed password for a device-derived value, calls the
 * login API, saves the credentials and sets up the session on the shared ApiService. It then shows
 * a survey, and on closing that it either shows a timed information message or goes straight to
 * the main menu. Most state lives on the injected ApiService, chiefly its loginUser object, which
 * the inputs edit directly.
 */
using API;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrileTia.Services;
using BrileTia.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Text.Json;
using BrileTia.Controllers;
using System.IO;
using AnalizatorCAN;

namespace BrileTia.Pages.login
{
    [Route("/login")]
    [Route("/")]
    public class Index: ComponentBase
    {
        /// <summary>
        /// Shape that is serialized to JSON, encrypted and written to login.data. It holds the
        /// password exactly as typed, not the value sent to the API.
        /// </summary>
        public class MyLogin
        {
            public string User { get; set; }
            public string Password { get; set; }
        }

        [Inject]
        private LoginMessageService loginMessageService { get; set; }

        /// <summary>
        /// Drive the first InformationDialog; ShowInformationDialog sets both, and the dialog's
        /// OpenDialogChanged callback clears the flag.
        /// </summary>
        bool _openDialog = false;
        MarkupString _dialogMessage;

        /// <summary>
        /// A default InfoMessage has a null Show, so CloseSurveyDialog navigates at once unless
        /// LoginUser replaces it with the session's message.
        /// </summary>
        SurveyForUser _survey = new();
        bool _openSurvey = false;
        InfoMessage _showInfoMessage = new();

        [Inject]
        private CryptoService cryptoService { get; set; }
        [Inject]
        private ApiService api { get; set; }

        bool load = false;
        bool showInfo = false;
        /// <summary>
        /// Assigned only on first render; LoginUser and ShowSurveyDialog rely on that having
        /// happened.
        /// </summary>
        API.Client client;
        MarkupString html;
        /// <summary>
        /// Starts checked; unchecking it makes IsFormInvalid true and disables the login button.
        /// </summary>
        private bool Legal { get; set; } = true;
        string startURL = "/MainMenu";
        [Inject]
        protected AppState AppState { get; set; }

        /// <summary>
        /// The text is rendered as markup, so server login info and exception messages both appear
        /// as HTML.
        /// </summary>
        private void ShowInformationDialog(string message)
        {
            _dialogMessage = new MarkupString(message);
            _openDialog = true;
        }

        /// <summary>
        /// If Survey or Questions is null, the post-login steps in CloseSurveyDialog run
        /// immediately. Otherwise they wait until SurveyDialog invokes its CloseSurveyDialog
        /// callback.
        /// </summary>
        private async Task ShowSurveyDialog()
        {
            _survey = await client.ApiSurveysForUserAsync("en", api.sessionID);
            if (_survey.Survey == null || _survey.Questions == null)
            {
                await CloseSurveyDialog();
            }
            else
            {
                _openSurvey = true;
            }
        }

        private async Task CloseSurveyDialog()
        {
            _openSurvey = false;
            // A null Show counts as false and takes the direct-navigation branch.
            if (_showInfoMessage.Show.GetValueOrDefault())
            {
                showInfo = true;
                api.RefreshActivity();
                html = new(_showInfoMessage.Text);
                // Cleared here because the awaiting LoginUser only resets load after the delay
                // below finishes.
                load = false;
                StateHasChanged();
                // For example, Time 5 waits 5000 ms, and a null Time waits 0 ms. The callback runs
                // through InvokeAsync on the renderer's context. The showInfo check skips
                // navigation if CloseWindow has already closed the panel and navigated.
                await Task.Run(async () => {
                    await Task.Delay(1000 * _showInfoMessage.Time.GetValueOrDefault());
                    await InvokeAsync(() =>
                    {
                        if (showInfo)
                        {
                            showInfo = false;
                            api.navigationManager.NavigateTo(startURL);
                        }
                    });
                });
            }
            else
            {
                api.RefreshActivity();
                StateHasChanged();
                api.navigationManager.NavigateTo(startURL);
            }
        }

        /// <summary>
        /// This must run in order: session check, then client, then storage. LoadStorage calls
        /// StateHasChanged so the prefilled values appear in a second render.
        /// </summary>
        protected override void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            if (firstRender)
            {
                api.CheckProcessesAndSession();
                client = api.getClient();
                LoadStorage();
            }
        }
        /// <summary>
        /// Also guards LoginUser itself, since a form submit can arrive without the disabled button
        /// being clicked.
        /// </summary>
        private bool IsFormInvalid()
        {
            return string.IsNullOrWhiteSpace(api.loginUser.Password) ||
                   string.IsNullOrWhiteSpace(api.loginUser.Login) ||
                   !Legal;
        }

        /// <summary>
        /// The path is relative to the working directory. Decryption, JSON or null-result failures
        /// are all swallowed, leaving the fields as they were.
        /// </summary>
        private void LoadStorage()
        {
            if (File.Exists("login.data"))
            {
                try
                {
                    var byt = File.ReadAllBytes("login.data");
                    var st = Encoding.UTF8.GetString(cryptoService.Decrypt(byt));
                    var data = JsonSerializer.Deserialize<MyLogin>(st);
                    api.loginUser.Login = data.User;
                    api.loginUser.Password = data.Password;
                }
                catch { }
            }
            StateHasChanged();
        }
        /// <summary>
        /// AppState.InterfaceAvailable becomes true only when SearchInterface returns a port name
        /// rather than null.
        /// </summary>
        private async Task CheckInterfaceAsync()
        {
            ITransport transport = new SerialTransport();
            var portName = await transport.SearchInterface();
            AppState.InterfaceAvailable = portName != null;
        }
        private async Task LoginUser()
        {
            if (IsFormInvalid()) return;
            api.RefreshActivity();
            load = true;
            StateHasChanged();
            // The login name is stored before the API call, so a failed attempt still remembers
            // it.
            api.LocalStorageSet("neoxlogin", api.loginUser.Login);

            try
            {
                // The login API receives the lowercased md5 from DeviceID instead of the typed
                // password, and hardwareID goes in Mac; "AB12" would be sent as "ab12".
                var d = await api.DeviceID(api.loginUser.Password);
                api.LogObject(d);

                // Keeps the typed password so it can be saved only after a successful login.
                var pass = api.loginUser.Password;

                api.loginUser.Mac = d.hardwareID;
                api.loginUser.Password = d.md5.ToLower();

                Console.WriteLine("Login user");
                var session = await client.ApiLoginAsync(api.loginUser);
                api.LogObject(session);

            
                // The password field is blanked after every login response, whether it succeeded
                // or not.
                api.loginUser.Password = "";
                if (session.Ok == false)
                {
                    ShowInformationDialog(session.LoginInfo);
                }
                else
                {
                    // A failure to save credentials is ignored so the login still completes.
                    try
                    {
                        var myLogin = new MyLogin()
                        {
                            User = api.loginUser.Login,
                            Password = pass,
                        };
                        var wrt = JsonSerializer.Serialize(myLogin);
                        var final = cryptoService.Encrypt(Encoding.UTF8.GetBytes(wrt));
                        File.WriteAllBytes("login.data", final);
                    }
                    catch { }
                    // The session ID must be set before ShowSurveyDialog, which passes
                    // api.sessionID to the survey request.
                    api.Session = session;
                    api.SetRestrictedList(session.LockedProcesses);
                    api.doTimer = true;
                    api.sessionID = session.SessionID;
                    new SessionRefresher(api).Start();
                    // A null InfoMessage becomes an empty one, so CloseSurveyDialog takes the
                    // direct-navigation path.
                    _showInfoMessage = session.InfoMessage ?? new();
                    await ShowSurveyDialog();
                    // Runs only after ShowSurveyDialog returns, which includes any info-message
                    // delay when no survey is shown.
                    await CheckInterfaceAsync();
                }
            }
            catch (Exception e)
            {
                api.loginUser.Password = "";
                ShowInformationDialog(e.Message);
            }
            load = false;
            StateHasChanged();
        }

        /// <summary>
        /// Sets showInfo false first so the pending delay in CloseSurveyDialog does not navigate a
        /// second time.
        /// </summary>
        private void CloseWindow()
        {
            showInfo = false;
            StateHasChanged();
            api.navigationManager.NavigateTo(startURL);
            StateHasChanged();

        }
        /// <summary>
        /// ASCII encoding turns non-ASCII characters into '?' before hashing. The 16 hash bytes
        /// become 32 uppercase hex characters, two per byte.
        /// </summary>
        public static string CreateMD5(string input)
        {
            byte[] inputBytes = Encoding.ASCII.GetBytes(input);
            byte[] hashBytes =  System.Security.Cryptography.MD5.HashData(inputBytes);

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hashBytes.Length; i++)
            {
                sb.Append(hashBytes[i].ToString("X2")); // "X2" znaczy, że to będzie w HEX
            }
            
            return sb.ToString();
        }
        /// <summary>
        /// Writes straight into the shared loginUser, so the next render and IsFormInvalid see the
        /// new value.
        /// </summary>
        private void OnLoginChange(ChangeEventArgs eventArgs)
        {
            api.loginUser.Login = eventArgs.Value.ToString();
        }

        private void OnPasswordChange(ChangeEventArgs eventArgs)
        {
            api.loginUser.Password = eventArgs.Value.ToString();
        }

        /// <summary>
        /// Sequence numbers are literal constants that the renderer uses for diffing. New elements
        /// need unused numbers rather than reused or renumbered ones.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<InformationDialog>(0);
            builder.AddComponentParameter(1, "Message", _dialogMessage);
            builder.AddComponentParameter(2, "OpenDialog", _openDialog);
            builder.AddComponentParameter(3, "OpenDialogChanged",
                EventCallback.Factory.Create<bool>(this, value => _openDialog = value));
            builder.CloseComponent();
            builder.AddMarkupContent(4, "\n");

            // The second dialog's open state and text live on LoginMessageService, so closing it
            // writes HasMessage back to the service.
            builder.OpenComponent<InformationDialog>(5);
            builder.AddComponentParameter(6, "Message", loginMessageService.Message);
            builder.AddComponentParameter(7, "OpenDialog", loginMessageService.HasMessage);
            builder.AddComponentParameter(8, "OpenDialogChanged",
                EventCallback.Factory.Create<bool>(this, value => loginMessageService.HasMessage = value));
            builder.CloseComponent();
            builder.AddMarkupContent(9, "\n\n");

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "loginView");
            if (load)
            {
                builder.AddMarkupContent(12, "<div class=\"load\">Loading...</div>");
            }
            builder.AddMarkupContent(13, "<image class=\"neoLogo\" src=\"./css/neoLogo.png\"></image>\n    ");

            builder.OpenElement(14, "form");
            // The lambda returns LoginUser's Task, so the callback awaits the whole login flow.
            builder.AddAttribute(15, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, () => LoginUser()));
            builder.AddAttribute(16, "class", "formContainer");

            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "loginForm");

            builder.OpenElement(19, "input");
            builder.AddAttribute(20, "type", "text");
            builder.AddAttribute(21, "value", api.loginUser.Login);
            builder.AddAttribute(22, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnLoginChange));
            builder.AddAttribute(23, "name", "login");
            builder.AddAttribute(24, "placeholder", "Login");
            builder.AddAttribute(25, "autofocus");
            builder.CloseElement();
            builder.AddMarkupContent(26, "\n            ");

            builder.OpenElement(27, "input");
            builder.AddAttribute(28, "type", "password");
            builder.AddAttribute(29, "value", api.loginUser.Password);
            builder.AddAttribute(30, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnPasswordChange));
            builder.AddAttribute(31, "name", "passowrd");
            builder.AddAttribute(32, "placeholder", "Password");
            builder.CloseElement();
            builder.AddMarkupContent(33, "\n            ");

            builder.OpenElement(34, "button");
            builder.AddAttribute(35, "class", "primaryButton");
            builder.AddAttribute(36, "type", "submit");
            builder.AddAttribute(37, "disabled", IsFormInvalid());
            builder.AddMarkupContent(38, "\n                LOGIN\n            ");
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(39, "\n        ");

            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "legalInformation");

            builder.OpenElement(42, "input");
            builder.AddAttribute(43, "type", "checkbox");
            builder.AddAttribute(44, "id", "legal");
            builder.AddAttribute(45, "class", "checkbox");
            // FormatValue renders the bool and CreateBinder parses it back into Legal.
            // SetUpdatesAttributeName marks "checked" as changed by the browser, keeping the diff
            // consistent.
            builder.AddAttribute(46, "checked", BindConverter.FormatValue(Legal));
            builder.AddAttribute(47, "onchange", EventCallback.Factory.CreateBinder(this, value => Legal = value, Legal));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(48, "\n            ");
            builder.AddMarkupContent(49, "<label for=\"legal\">\n                By checking this checkbox, the user of the BrileTia platform confirms that\n                this software will be used in accordance with the legal provisions in\n                force in the country of resistance. I am also aware of the liability and\n                legal consequences in using the software unlawfully.\n            </label>");

            builder.CloseElement();
            builder.CloseElement();

            if (showInfo)
            {
                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "class", "infoMessage");

                builder.OpenElement(52, "a");
                builder.AddAttribute(53, "class", "XButton");
                builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseWindow));
                builder.AddContent(55, "X");
                builder.CloseElement();

                // html is shown only once a session exists, and LoginUser sets one before this
                // panel can open.
                if (api.Session != null)
                {
                    builder.OpenElement(56, "div");
                    builder.AddAttribute(57, "style", "height: 100%; overflow: auto;");
                    builder.AddContent(58, html);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            if (_openSurvey)
            {
                builder.OpenComponent<SurveyDialog>(59);
                // The bool passed by SurveyDialog is ignored; closing always runs the same
                // post-login navigation.
                builder.AddComponentParameter(60, "CloseSurveyDialog", EventCallback.Factory.Create<bool>(this, CloseSurveyDialog));
                builder.AddComponentParameter(61, "SurveyForUser", _survey);
                builder.CloseComponent();
            }

            builder.CloseElement();
        }
    }
}
