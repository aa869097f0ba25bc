/*
 * Shows the serial-interface page: on first render it checks the session, registers callbacks on
 * N.C that push connection state and firmware-update messages into this page, and opens the last
 * port N.C.GetPorts returns. OpenPort reads the box serial, runs a firmware update in the
 * background when N.BrileTiaBox asks for one, and keeps the load flag set while it works.
 * BuildRenderTree picks what to draw from status.ConnectionStatus, load, showUpdateMessage and
 * _isInterfaceSelected, switching between SerialMenu2 and SerialWindow2 as a variant is picked or
 * released. Dispose closes the port and clears the callbacks.
 */
using Microsoft.AspNetCore.Components;
using API;
using Microsoft.AspNetCore.Components.Rendering;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BrileTia.Pages.serialNew2
{
    [Route("/serial2")]
    public partial class Index : ComponentBase, IDisposable
    {
        [Inject]
        private NavigationManager NavigationManager { get; set; }

        string messageToShow = "";
        [Inject] private ApiService api { get; set; }
        /// <summary>
        /// Setup runs only on the first render, because the N.C callbacks capture this instance and
        /// the port open should happen once per page.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            if (firstRender)
            {
                {
                    Console.WriteLine("Session id: " + (string.IsNullOrEmpty(api.sessionID) ? "none" : "set"));
                    api.RefreshActivity(240);
                    // An empty session id starts navigation to the login page, but nothing returns
                    // here, so the callbacks and the port open below still run in this call.
                    if (api.sessionID == "")
                        api.navigationManager.NavigateTo("/login", false, false);
                }
                // ConnectionStatus in the new status decides whether the menu, the window or the
                // not-connected notice is drawn, so each status change is copied in and a
                // re-render is queued through InvokeAsync, since the caller may not be on the
                // render context.
                N.C.ChangeStatus = (s =>
                {
                    try
                    {
                        status = s;
                        InvokeAsync(() => { StateHasChanged(); });
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        Console.WriteLine(ex.StackTrace);
                    }
                });
                // Only a re-render is needed here; the page keeps no connection flag of its own.
                N.C.ConnectedChanged = () => { InvokeAsync(() => { StateHasChanged(); }); };
                // The firmware update reports its progress from a worker thread, so the update
                // message re-renders through InvokeAsync. HideUpdateMessage calls StateHasChanged
                // directly: OpenPort raises it after awaits that resume on the render context.
                N.C.ShowUpdateMessage = (title, message) => { updateMessage = message; updateMessageTitle = title; showUpdateMessage = true; InvokeAsync(StateHasChanged); };
                N.C.HideUpdateMessage = () => { showUpdateMessage = false; updateMessage = ""; updateMessageTitle = ""; StateHasChanged(); };
                try
                {
                    // The last port in the list is the one opened; with ports ["COM1", "COM3"],
                    // OpenPort("COM3") runs, and with an empty list no port is opened.
                    ports = N.C.GetPorts();
                    Console.WriteLine($"Ports: {ports.Count}");
                    if (ports.Count > 0)
                        await OpenPort(ports[ports.Count - 1]);
                }
                catch (Exception ex) { Console.WriteLine("Error reading ports: " + ex.Message); load = false; }
                StateHasChanged();
            }
        }
        /// <summary>
        /// True while a port is being opened or closed; it shows the overlay and hides the serial
        /// header.
        /// </summary>
        bool load;
        /// <summary>
        /// Opens the given port and then either disconnects, runs a firmware update, or finishes
        /// with the overlay cleared; every exit path leaves load false.
        /// </summary>
        async public Task OpenPort(string portName)
        {
            {
                {
                    load = true;
                    messageToShow = "Connection...";
                    StateHasChanged();
                    // The await gives the renderer a chance to draw the "Connection..." overlay
                    // before the synchronous open and read calls below.
                    await Task.Delay(1000);
                    Console.WriteLine("Trying to pen port : " + portName);
                    N.C.OpenPort(portName, false);
                    boxSerial = N.BrileTiaBox.ReadSerial();
                    // A serial equal to this value is logged as not written and the port is closed
                    // straight away; Disconnect resets load.
                    if (boxSerial == "FFFFFFFFFFFFFFFF")
                    {
                        N.C.LogInfo("BrileTiaBox: No write serial number");
                        Disconnect();
                        return;
                    }

                    if (N.BrileTiaBox.FirmwareUpdateChecker())
                    {
                        N.C.ShowUpdateMessage?.Invoke("Update", "Hardware update required\nPlease wait");

                        await Task.Delay(1000);
                        // FirmwareUpdate runs on a worker thread so the render context stays free
                        // to draw the progress that ShowUpdateMessage reports.
                        var updateResult = await Task.Run(() =>
                        {
                            return N.BrileTiaBox.FirmwareUpdate();
                        });
                        // If the update fails, the port is closed and the method returns early,
                        // with the loading overlay cleared so the page shows the closed port.
                        if (!updateResult)
                        {
                            load = false;
                            N.C.ClosePort();
                            N.C.HideUpdateMessage?.Invoke();
                            return;
                        }
                        else
                        {
                            N.C.HideUpdateMessage?.Invoke();
                        }
                    }

                    #region NORMALNA
                    load = false;
                    #endregion
                    StateHasChanged();
                }
            }
        }

        /// <summary>
        /// Both writes to load happen with no await between them, so the single re-render at the
        /// end sees load false.
        /// </summary>
        public async void Disconnect()
        {
            load = true;
            N.C.ClosePort();
            load = false;
            StateHasChanged();
        }

        /// <summary>
        /// Leaving the page always closes the port, whether or not one was opened, and lets go of
        /// the device callbacks that point at this page (the next page instance sets its own).
        /// </summary>
        public void Dispose()
        {
            Disconnect();
            N.C.ChangeStatus = null;
            N.C.ConnectedChanged = null;
            N.C.ShowUpdateMessage = null;
            N.C.HideUpdateMessage = null;
        }

        string updateMessage = "";
        string updateMessageTitle = "";
        /// <summary>
        /// Draws the logo, then the loading overlay or the update message, then the interface
        /// panel; the update message takes the overlay's place while it is showing.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id");
            builder.AddAttribute(2, "class", "disable-text-selection columnMain");

            builder.OpenComponent<Logo>(3);
            builder.CloseComponent();


            // The plain overlay is suppressed during an update so the two load boxes never stack.
            if (load == true && !showUpdateMessage)
            {
                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", "load");

                builder.AddContent(6, messageToShow);

                builder.CloseElement();
            }

            if (showUpdateMessage)
            {
                builder.OpenElement(7, "div");
                builder.AddAttribute(8, "class", "load");

                builder.OpenElement(9, "p");
                builder.AddContent(10, updateMessageTitle);
                builder.CloseElement();
                builder.AddMarkupContent(11, "\n            ");
                builder.OpenElement(12, "p");
                builder.AddContent(13, updateMessage);
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "interfaceMainContainer");

            builder.AddMarkupContent(16, "<div class=\"menuHeader\">Interface</div>");
            // The box's serial number and firmware version, as read when the port was opened.
            if (status.ConnectionStatus && !load)
            {
                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", "headerSection");
                builder.AddContent(25, $"Serial number: {boxSerial}, firmware: {N.BrileTiaBox.firmwareInBox}");
                builder.CloseElement();
            }
            // The menu gets the stored selection so that, when the window hands control back, the
            // new menu instance can reopen the same brand and variant.
            if (status.ConnectionStatus && !_isInterfaceSelected)
            {

                builder.OpenComponent<SerialMenu2>(17);
                builder.AddComponentParameter(18, "SelectedBrandAndItem", _selectedBrandAndItem);
                builder.AddComponentParameter(19, "SelectedBrandAndItemChanged", EventCallback.Factory.Create<(string, ICar)?>(this, value => OnInterfaceSelect(value)));
                builder.CloseComponent();
            }
            if (status.ConnectionStatus && _isInterfaceSelected)
            {

                builder.OpenComponent<SerialWindow2>(20);
                // SerialWindow2 reports back through this callback; false swaps the window out for
                // the menu, and because the callback targets this page, the page re-renders after
                // it runs.
                builder.AddComponentParameter(21, "IsInterfaceSelected", EventCallback.Factory.Create<bool>(this, value => _isInterfaceSelected = value));
                builder.CloseComponent();
            }

            // Without a connection neither the menu nor the window is drawn, only this notice.
            if (!status.ConnectionStatus)
            {
                builder.AddMarkupContent(22, "<div class=\"headerSection\">\n                BrileTia interface not connected to computer\n            </div>");
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        private List<string> ports = new List<string>();
        private N.PortInfo status = new N.PortInfo();
        string port = "";
        string boxSerial = "";

        /// <summary>
        /// Chooses between the menu and the window; it is set only by OnInterfaceSelect and the
        /// window's callback.
        /// </summary>
        private bool _isInterfaceSelected;
        /// <summary>
        /// Kept across menu and window swaps so a returning menu can restore its selection.
        /// </summary>
        private (string brand, ICar item)? _selectedBrandAndItem;

        private bool showUpdateMessage;

        /// <summary>A picked variant opens its window; a cleared pick stays on the menu.</summary>
        private void OnInterfaceSelect((string, ICar)? value)
        {
            _selectedBrandAndItem = value;
            // For example, a pick of ("brand", null) stores the pair but leaves the flag false, so
            // the menu stays.
            _isInterfaceSelected = value?.Item2 != null;
        }
    }
}
