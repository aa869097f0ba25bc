/*
 * Runs the /serialOld page. The user picks and connects a serial port, then chooses a brand, a
 * component and a type from lists that the API client fetches one level at a time; the chosen type
 * loads an ECU and its command buttons. Clicking a command fetches its steps and sends an OPEN
 * request. Each line the port manager reports is parsed, added to the response list and passed to
 * ProcessMessage. ProcessMessage and the step methods form a small state machine on
 * selectedCommand.step: -1 waits for the OPEN reply, each positive response sends the next step,
 * and the last step or a negative response sends CLOSE.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Newtonsoft.Json;
using BrileTia.Shared;
using N;

namespace BrileTia.Pages.serial;

[Route("/serialOld")]
public class Index : ComponentBase, IDisposable
{
    /// <summary>
    /// Dialog state passed to InformationDialog in BuildRenderTree; the dialog's OpenDialogChanged
    /// callback writes the closed state back here.
    /// </summary>
    private bool _openDialog = false;
    private MarkupString _dialogMessage;

    /// <summary>
    /// The message is cast to MarkupString, so it is rendered as HTML rather than as escaped text.
    /// </summary>
    private void ShowInformationDialog(string message)
    {
        _dialogMessage = (MarkupString)message;
        _openDialog = true;
    }


    /// <summary>
    /// While true, the render tree shows the Loading... banner; ShowLoad and HideLoad switch it
    /// around each API call.
    /// </summary>
    bool load = false;

    private List<string> brands;
    private List<string> components;
    private List<string> componentTypes;

    /// <summary>
    /// Setup waits for the first render, after injection. The API client is fetched before
    /// LoadBrands runs, because LoadBrands uses it. A session ID that is an empty string leads to a
    /// redirect to /login.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);
        if (firstRender)
        {
            Console.WriteLine("Session id: "+api.sessionID);
            if (api.sessionID == "")
                api.navigationManager.NavigateTo("/login", false, false);


            client = api.getClient();
            api.RefreshActivity(1200);
            LoadBrands();
            ConfigurePortsListener();
        }
    }


    /// <summary>
    /// Assigning the delegates replaces the ones set in OnInitializedAsync, so one handler per
    /// event is active. Port callbacks are wrapped in InvokeAsync so that state changes and
    /// StateHasChanged run on the component's renderer context.
    /// </summary>
    private void ConfigurePortsListener()
    {
        Console.WriteLine("Configure ports");
        ports = portManager.GetPorts();
        portManager.MyLine = (data) =>
        {
            InvokeAsync(() =>
            {
                Console.WriteLine(data);
                ProcessMessage(new ResponseObject(data));
                StateHasChanged();
            });
        };

        portManager.ChangeStatus = (data) =>
        {
            InvokeAsync(() =>
            {
                status = data;
                StateHasChanged();
            });
        };
    }


    public API.ECU ecu { get; private set; }


    private string _brand;
    public string brand
    {
        get { return _brand; }
        set
        {
            // The equality check stops the binder from reloading the lists when it posts the value
            // that is already selected.
            if (_brand == value)
                return;

            Console.WriteLine("Selecting brand " + value);
            _brand = value;
            // SelectBrand is async void and is not awaited, so the setter returns before the
            // component list arrives.
            SelectBrand();
        }
    }
    private string _component;
    public string component
    {
        get { return _component; }
        set
        {
            // Same pattern as brand: a changed component reloads the type list.
            if (_component == value)
                return;

            Console.WriteLine("Selecting _component " + value);
            _component = value;
            SelectComponent();
        }
    }

    private string _componentType;
    public string componentType
    {
        get { return _componentType; }
        set
        {
            if (_componentType == value)
                return;

            Console.WriteLine("Selecting _componentType " + value);
            _componentType = value;
            SelectType();
        }
    }



    /// <summary>
    /// All three lists are reset first, so the dropdowns render empty while brands load. If the
    /// call fails, brands stays the empty list and the error is only logged.
    /// </summary>
    private async void LoadBrands()
    {
        brands = new List<string>();
        components = new List<string>();
        componentTypes = new List<string>();
        ShowLoad();

        try
        {
            // imply we ask..for only allowed brands.
            brands = await client.ProtocolBrandsAsync(api.sessionID);
            api.RefreshActivity();
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
        }

        HideLoad();
    }

    private async void SelectBrand()
    {
        // Only brand is checked; an empty or null brand leaves the current lists as they are.
        if (brand == "" || brand == null)
            return;

        // A new brand invalidates the component and type lists below it, and the choices made
        // from them.
        components = new List<string>();
        componentTypes = new List<string>();
        // The backing fields are cleared directly, bypassing the setters, so no SelectComponent or
        // SelectType load starts for the reset values.
        _component = null;
        _componentType = null;
        ShowLoad();
        try
        {
            components = await client.ProtocolBrandscomponentsAsync(brand, api.sessionID);
            api.RefreshActivity();
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
        }


        HideLoad();
    }

    private API.MenuItem menuItem;
    private async void SelectType()
    {
        if (brand == "" || brand == null)
            return;

        // Clearing menuItem hides the Name, License and Ecu rows during the load. ecu is replaced
        // only after both calls succeed, so a failure in either leaves the previous ECU's commands
        // on screen.
        menuItem = null;
        ShowLoad();

        try
        {
            menuItem = await client.ProtocolBrandcomponentdefinitionAsync(brand, component, componentType, api.sessionID);
            // The ECU is looked up by the identifier from the definition, so this call must follow
            // the one above. A null definition throws here and is caught below.
            ecu = await client.ProtocolEcuAsync(menuItem.Ecu, api.sessionID);

            api.RefreshActivity();
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
        }

        HideLoad();
    }

    private async void SelectComponent()
    {
        if (brand == "" || brand == null)
            return;
        componentTypes = new List<string>();
        // Cleared through the backing field so that SelectType does not run for the reset value.
        _componentType = null;


        ShowLoad();
        try
        {
            componentTypes = await client.ProtocolBrandcomponenttypesAsync(brand, component, api.sessionID);
            api.RefreshActivity();
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
        }

        HideLoad();
    }

    public API.Command selectedCommand { get; set; }
    /// <summary>
    /// Starts a command run, but only while a port is connected. It fetches the command, builds an
    /// OPEN request from the current ECU's config and sends it. With no ECU selected, reading the
    /// config throws and the error is only logged.
    /// </summary>
    private async void GetCommand(string command)
    {
        if (!status.ConnectionStatus)
        {
            ShowInformationDialog("Please connect device first");
            return;
        }
        ShowLoad();
        try
        {
            selectedCommand = await client.ProtocolCommandAsync(command, api.sessionID);
            api.LogObject(selectedCommand.Steps);   
            var open = connector.OpenRequest(ecu.Config.Physical, ecu.Config.Baudrate.ToString(), ecu.Config.CaN_TX, ecu.Config.CaN_RX);
            // Set before the OPEN is sent, so its reply finds the run in the waiting state.
            // ProcessCommandStep then sends step 0.
            selectedCommand.step = -1;

            SendCommand(open);
            api.RefreshActivity();
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
        }
        HideLoad();
    }

    private object messageLock = new object();
    /// <summary>
    /// The lock makes line handling run one line at a time. Each line is added to the list first,
    /// then the checks run in order. CLOSE ends the run. An OPEN answered with error 0x20 takes the
    /// reported ID and closes that channel. A normal OPEN stores the ID used by later requests.
    /// Only lines with error 0x0 advance the state machine.
    /// </summary>
    private void ProcessMessage(ResponseObject resp)
    {
        lock (messageLock)
        {
            Console.WriteLine("Message recieved");
            api.LogObject(resp);
            Console.WriteLine(
                $"Current step is: {selectedCommand?.step}"
            );
            responses.Add(resp);

            // A line that arrives before any command was chosen is only listed.
            if (selectedCommand == null)
                return;

            if (resp.Uds == "CLOSE")
            {
                // With Continue false, ProcessCommandStep ignores any further replies for this
                // command.
                selectedCommand.Continue = false;
                selectedCommand.step = -1;
                return;
            }

            if (resp.Uds == "OPEN" && resp.Error == "0x20")
            {
                // The ID from this reply goes into the CLOSE request, so the channel the adapter
                // reported is the one closed; the run does not advance.
                connector.ID = resp.Id;
                SendCommand(connector.CloseRequest());
                return;
            }

            if (resp.Uds == "OPEN")
                connector.ID = resp.Id;

            // Lines with any other error appear in the list but leave the step unchanged, so the
            // run keeps waiting for another reply.
            if (resp.Error == "0x0")
                ProcessCommandStep(selectedCommand, resp);

            StateHasChanged();
        }

    }

    /// <summary>
    /// Example: after OPEN the step is -1, so the OPEN reply moves the run to step 0 and sends that
    /// step's request without checking the reply against any step. Each later reply is checked
    /// against Steps[step] by ProcessResponse.
    /// </summary>
    private void ProcessCommandStep(API.Command command, ResponseObject resp)
    {
        Console.WriteLine($"Processing command {command.Name} {command.step}");

        if (command.Continue == false)
        {
            return;
        }

        if (command.step == -1) // first step
        {
            Console.WriteLine("Processing first step");
            command.step = 0;
            PrepareComandFor(command, "");
            return;
        }
        else
        {
            Console.WriteLine($"Processing step {command.step}");
            ProcessResponse(command, resp);
        }

        StateHasChanged();
    }




    /// <summary>
    /// A reply is positive when GetMessage on Response_positive stays Valid. Its parsed fields are
    /// attached to the reply and the next step is sent. Otherwise Response_negative is parsed only
    /// to show its fields, whatever its Valid flag, and the run stops and sends CLOSE.
    /// </summary>
    private bool ProcessResponse(API.Command command, ResponseObject resp)
    {
        var currentStep = command.Steps[command.step];
        Console.WriteLine($"[{command.step}] Processing response ");
        Console.WriteLine(" - checking if positive");
        var positiveResult = connector.GetMessage(currentStep.Response_positive, resp);

        if (positiveResult.Valid)
        {
            // resp is the same object already added to responses, so setting Result here is what
            // the rendered list displays.
            resp.Result = positiveResult;
            StateHasChanged();
            api.LogObject(resp);
                
            ProcessNextStep();
            return true;
        }


        Console.WriteLine(" - checking if negative");
        resp.Result = connector.GetMessage(currentStep.Response_negative, resp);
        api.LogObject(resp);
        command.Continue = false;
        SendCommand(connector.CloseRequest());
        StateHasChanged();
        return false;
    }

    /// <summary>
    /// Advances selectedCommand, not a command passed in. With 3 steps, the positive reply to step
    /// 2 makes step 3, which equals Count, so CLOSE is sent instead of another request.
    /// </summary>
    private void ProcessNextStep()
    {
        try
        {
            Console.WriteLine("Moving to next step");
            selectedCommand.step += 1;
            if (selectedCommand.step < selectedCommand.Steps.Count())
            {
                Console.WriteLine("Executing next step");
                PrepareComandFor(selectedCommand, "");
            }
            else
            {
                Console.WriteLine("closing connection");
                SendCommand(connector.CloseRequest());
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
        }
    }

    /// <summary>
    /// Sends the request for Steps[step]; the caller must have set step within range. data is
    /// always passed as an empty string here.
    /// </summary>
    private void PrepareComandFor(API.Command command, string data)
    {
        var currentStep = command.Steps[command.step];

        var cmd = connector.GetPayloadForCommand(currentStep,
                                                    data);
        SendCommand(cmd);
    }



    [Inject]
    NavigationManager NavigationManager { get; set; }

    /// <summary>
    /// Connector keeps the ID from the latest OPEN reply between messages, so this one instance
    /// serves every request on the page.
    /// </summary>
    Connector connector = new();
    /// <summary>
    /// The port manager comes from PortManager.Instance() rather than injection; Dispose detaches
    /// this page's callbacks from it.
    /// </summary>
    PortManager portManager = PortManager.Instance();
    List<string> ports = new();
    string port = "";
    PortManager.PortInfo status = new();


    [Inject]
    ApiService api { get; set; }
    API.Client client;

    /// <summary>
    /// Registers the same line callback as ConfigurePortsListener, and a status callback that also
    /// logs each status as JSON. The later call from OnAfterRender overwrites both delegates.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        ports = portManager.GetPorts();
        portManager.MyLine = (data) =>
        {
            InvokeAsync(() =>
            {
                Console.WriteLine(data);
                ProcessMessage(new ResponseObject(data));
                StateHasChanged();
            });
        };

        portManager.ChangeStatus = (data) =>
        {
            InvokeAsync(() =>
            {
                status = data;
                Console.WriteLine("connection status received");
                Console.WriteLine(JsonConvert.SerializeObject(data));
                StateHasChanged();
            });
        };
    }


    /// <summary>
    /// Nulling the delegates stops the port manager from calling into this component after it
    /// leaves the page.
    /// </summary>
    public void Dispose()
    {
        work = false;
        portManager.MyLine = null;
        portManager.ChangeStatus = null;
    }

    string commandToSend = "UDS=OPEN PHYSICAL=TEST BAUDRATE=500000 CAN_TX=0x7e8 CAN_RX=0x7EF";
    /// <summary>
    /// Every received line is appended here, including lines that arrive before a command is
    /// chosen; the whole list is rendered.
    /// </summary>
    List<ResponseObject> responses = new();

    private bool work = true;
    /// <summary>
    /// StateHasChanged requests a render so the banner shows while the awaited API call is pending.
    /// </summary>
    private void ShowLoad()
    {
        load = true;
        StateHasChanged();
    }


    private void HideLoad()
    {
        load = false;
        StateHasChanged();
    }

    /// <summary>
    /// An empty string shows a dialog instead of sending; any other text is passed to the port
    /// manager unchanged.
    /// </summary>
    public async void SendCommand(string command)
    {
        if (command == "")
        {
            ShowInformationDialog("Enter command");
            return;
        }

        Console.WriteLine("Sending command " + command);
        portManager.SendCommand(command);
        StateHasChanged();
    }

    public async void OpenPort(string portName)
    {
        Console.WriteLine("Trying to pen port : " + portName);
        portManager.OpenPort(portName, true);
        StateHasChanged();
    }

    /// <summary>
    /// The render tree is built by hand. Each position has a fixed sequence number, and elements
    /// inside loops reuse the same numbers, which Blazor's diff relies on to match repeated
    /// elements.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<InformationDialog>(0);
        builder.AddComponentParameter(1, "Message", _dialogMessage);
        builder.AddComponentParameter(2, "OpenDialog", _openDialog);
        builder.AddComponentParameter(3, "OpenDialogChanged",
            EventCallback.Factory.Create<bool>(this, value => { _openDialog = value; }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n\n");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "id");
        builder.AddAttribute(7, "class", "disable-text-selection columnMain");
        builder.OpenComponent<Logo>(8);
        builder.CloseComponent();
        if (load)
            builder.AddMarkupContent(9, "<div class=\"load\">Loading...</div>");
        builder.AddMarkupContent(10, "<p>Select serial port you wish to connect</p>\n    ");

        // port selection
        builder.OpenElement(11, "table");
        builder.AddAttribute(12, "style", "width:100%");

        builder.OpenElement(13, "tr");
        builder.AddMarkupContent(14, "<td>Port</td>\n            ");
        builder.OpenElement(15, "td");
        builder.OpenElement(16, "select");
        builder.AddAttribute(17, "class", "ui dropdown");
        // A value attribute, an onchange binder and SetUpdatesAttributeName together give two-way
        // binding, as @bind does. A selection therefore goes through the property setter, and for
        // brand, component and type it starts the dependent load.
        builder.AddAttribute(18, "value", BindConverter.FormatValue(port));
        builder.AddAttribute(19, "onchange", EventCallback.Factory.CreateBinder(this, value => { port = value; }, port));
        builder.SetUpdatesAttributeName("value");
        if (ports != null)
        {
            foreach (var p in ports)
            {
                builder.OpenElement(20, "option");
                builder.AddAttribute(21, "value", p);
                builder.AddContent(22, p);
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n        ");

        builder.OpenElement(24, "tr");
        builder.AddMarkupContent(25, "<td>Status</td>\n            ");
        builder.OpenElement(26, "td");
        // The status shown comes from the latest ChangeStatus callback.
        if (status.ConnectionStatus)
        {
            builder.OpenElement(27, "span");
            builder.AddAttribute(28, "style", "color:green");
            builder.AddContent(29, " connected to port: ");
            builder.AddContent(30, status.PortName);
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(31, "<span style=\"color:red\"> error connection</span>");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(32, "\n\n        ");

        builder.OpenElement(33, "tr");
        builder.AddMarkupContent(34, "<td>&nbsp;</td>\n            ");
        builder.OpenElement(35, "td");
        builder.OpenElement(36, "button");
        builder.AddAttribute(37, "class", "ui button");
        builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenPort(port)));
        builder.AddContent(39, "Connect");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(40, "\n\n\n    ");

        // brand / component / type selection
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "lewo neoPanel");
        builder.OpenElement(43, "table");
        builder.AddAttribute(44, "class", "ui table");

        builder.OpenElement(45, "tr");
        builder.AddMarkupContent(46, "<td>Select brand</td>\n                ");
        builder.OpenElement(47, "td");
        builder.OpenElement(48, "select");
        builder.AddAttribute(49, "class", "ui dropdown");
        builder.AddAttribute(50, "value", BindConverter.FormatValue(brand));
        builder.AddAttribute(51, "onchange", EventCallback.Factory.CreateBinder(this, value => { brand = value; }, brand));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(52, "option");
        builder.AddContent(53, "Select...");
        builder.CloseElement();
        if (brands != null)
        {
            foreach (var b in brands)
            {
                builder.OpenElement(54, "option");
                builder.AddAttribute(55, "value", b);
                builder.AddContent(56, b);
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(57, "\n            ");

        builder.OpenElement(58, "tr");
        builder.AddMarkupContent(59, "<td>Select component</td>\n                ");
        builder.OpenElement(60, "td");
        builder.OpenElement(61, "select");
        builder.AddAttribute(62, "class", "ui dropdown");
        builder.AddAttribute(63, "value", BindConverter.FormatValue(component));
        builder.AddAttribute(64, "onchange", EventCallback.Factory.CreateBinder(this, value => { component = value; }, component));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(65, "option");
        builder.AddContent(66, "Select...");
        builder.CloseElement();
        if (components != null)
        {
            foreach (var c in components)
            {
                builder.OpenElement(67, "option");
                builder.AddAttribute(68, "value", c);
                builder.AddContent(69, c);
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(70, "\n            ");

        builder.OpenElement(71, "tr");
        builder.AddMarkupContent(72, "<td>Select Type</td>\n                ");
        builder.OpenElement(73, "td");
        builder.OpenElement(74, "select");
        builder.AddAttribute(75, "class", "ui dropdown");
        builder.AddAttribute(76, "value", BindConverter.FormatValue(componentType));
        builder.AddAttribute(77, "onchange", EventCallback.Factory.CreateBinder(this, value => { componentType = value; }, componentType));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(78, "option");
        builder.AddContent(79, "Select...");
        builder.CloseElement();
        if (componentTypes != null)
        {
            foreach (var t in componentTypes)
            {
                builder.OpenElement(80, "option");
                builder.AddAttribute(81, "value", t);
                builder.AddContent(82, t);
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Definition details appear only after SelectType has fetched a menu item; they are rows
        // in the same table as the dropdowns.
        if (menuItem != null)
        {
            builder.OpenElement(83, "tr");
            builder.AddMarkupContent(84, "<td>Name</td>\n                    ");
            builder.OpenElement(85, "td");
            builder.OpenElement(86, "b");
            builder.AddContent(87, menuItem.Name);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(88, "\n                ");

            builder.OpenElement(89, "tr");
            builder.AddMarkupContent(90, "<td>License</td>\n                    ");
            builder.OpenElement(91, "td");
            builder.OpenElement(92, "b");
            builder.AddContent(93, menuItem.Licence);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(94, "\n                ");

            builder.OpenElement(95, "tr");
            builder.AddMarkupContent(96, "<td>Ecu</td>\n                    ");
            builder.OpenElement(97, "td");
            builder.OpenElement(98, "b");
            builder.AddContent(99, menuItem.Ecu);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        if (ecu != null)
        {
            builder.OpenElement(100, "tr");
            builder.AddMarkupContent(101, "<td>Commands</td>\n                    ");
            builder.OpenElement(102, "td");
            // Each button's lambda captures its own loop variable, so a click passes that button's
            // command name to GetCommand.
            foreach (var item in ecu.Commands)
            {
                builder.OpenElement(103, "button");
                builder.AddAttribute(104, "class", "ui fluid primary button");
                builder.AddAttribute(105, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GetCommand(item)));
                builder.AddContent(106, item);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(107, "\n\n\n        ");

        // controller responses
        builder.OpenElement(108, "div");
        builder.AddAttribute(109, "class", "opcje neoPanel");
        builder.AddMarkupContent(110, "<h3>Controller responses</h3>\n            ");
        builder.OpenElement(111, "ul");
        foreach (var m in responses)
        {
            builder.OpenElement(112, "li");
            builder.AddMarkupContent(113, "<smal>Uds</smal> ");
            builder.OpenElement(114, "b");
            builder.AddContent(115, m.Uds);
            builder.CloseElement();
            builder.AddContent(116, ", ");
            builder.AddMarkupContent(117, "<smal>Phisical</smal> ");
            builder.AddContent(118, m.Phisical);
            builder.AddMarkupContent(119, ",\n");
            // Any error other than exactly "0x0" is shown in red.
            if (m.Error != "0x0")
            {
                builder.OpenElement(120, "span");
                builder.AddAttribute(121, "style", "color:red");
                builder.AddMarkupContent(122, "<small>Error</small> ");
                builder.OpenElement(123, "b");
                builder.AddContent(124, m.Error);
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(125, "span");
                builder.AddAttribute(126, "style", "color:green");
                builder.AddMarkupContent(127, "<small>Error</small> ");
                builder.OpenElement(128, "b");
                builder.AddContent(129, m.Error);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.AddMarkupContent(130, "<br>");
            // Result is set only for replies checked by ProcessResponse; OPEN, CLOSE and unmatched
            // lines show no fields.
            if (m.Result != null)
            {
                foreach (var key in m.Result.Data.Keys)
                {
                    builder.OpenElement(131, "span");
                    builder.AddMarkupContent(132, "\n                                    - ");
                    builder.OpenElement(133, "small");
                    builder.AddContent(134, key);
                    builder.CloseElement();
                    builder.AddContent(135, " ");
                    builder.AddContent(136, m.Result.Data[key]);
                    builder.AddMarkupContent(137, "<br>");
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(138, "\n\n        <div class=\"bottom neoPanel\"></div>");
        builder.CloseElement();
        builder.CloseElement();
    }
}
