/*
 * Renders, by hand, a window that shows a selected car's Connect, Disconnect and command buttons,
 * a log panel, a progress bar and an update banner. On first render it takes an API client and
 * assigns or adds handlers on N.C's static members. Log lines, progress and connection changes are
 * moved back onto the component with InvokeAsync and trigger a re-render. Message boxes and
 * questions are shown on Avalonia's UI thread, and the calling thread is blocked until they are
 * answered. Clicks go through CallCommand, which loads a library's bytes as an assembly and calls
 * a named method on it by reflection.
 */
using API;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dispatcher = Avalonia.Threading.Dispatcher;

namespace BrileTia.Pages.serialNew2
{
    public class SerialWindow2 : ComponentBase, IDisposable
    {
        [Inject]
        private BrileTia.Services.FileDialogService fileDialogService { get; set; }

        [Inject]
        private NavigationManager navigationManager { get; set; }

        [Inject]
        private SerialSelectorService serialSelectorService { get; set; }

        [Inject] CryptoService cryptoService { get; set; }

        [Inject]
        private windowBrowser mainWindow { get; set; }

        [Inject]
        NavigationManager NavigationManager { get; set; }

        [Inject]
        private ApiService api { get; set; }
        /// <summary>
        /// Passed to InformationDialog as OpenDialog; the dialog writes its new state back here
        /// through OpenDialogChanged.
        /// </summary>
        private bool _openDialog = false;

        /// <summary>
        /// A MarkupString is rendered without HTML encoding, so exception text placed here is
        /// inserted as raw markup.
        /// </summary>
        private MarkupString _dialogMessage;

        /// <summary>
        /// Of these lists, only commandsConnect and commandsDisconnect are read, as null checks in
        /// BuildRenderTree; while they are non-null, the Connect and Disconnect buttons are drawn.
        /// </summary>
        List<CommandNew> commands = new List<CommandNew>();
        List<CommandNew> commandsRead = new List<CommandNew>();
        List<CommandNew> commandsWrite = new List<CommandNew>();
        List<CommandNew> commandsConnect = new List<CommandNew>();
        List<CommandNew> commandsDisconnect = new List<CommandNew>();

        /// <summary>
        /// Every line passed to N.C.MyLine is appended here on the component's context. It is drawn
        /// in the log panel, emptied by Clear log and written out by SaveLogsToFile.
        /// </summary>
        List<string> Infolines = new List<string>();

        /// <summary>
        /// Assigned on the first render; DownloadLibrary calls through it, so library downloads
        /// depend on that render having happened.
        /// </summary>
        API.Client client;

        private EcuNew ecu;
        private ProtocolNew protocolData;
        private CommandNew command;
        /// <summary>
        /// Set by ProgressChanged. The bar is drawn only for values strictly between 0 and 100, so
        /// both 0 and 100 hide it; 42 gives a bar 42% wide.
        /// </summary>
        private int progress = 0;

        private string updateMessage = "";
        private string updateMessageTitle = "";


        /// <summary>
        /// This method does not request a render itself, so the dialog appears on the component's
        /// next render, such as the one in SaveLogsToFile's finally block.
        /// </summary>
        private void ShowInformationDialog(string message)
        {
            _dialogMessage = new MarkupString(message);
            _openDialog = true;
        }
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // The wiring runs once per instance; repeating it on later renders would add the +=
            // handlers again and stack duplicate callbacks.
            if (firstRender)
            {
                client = api.getClient();
                ConfigurePortsListener();
            }
        }

        [Parameter]
        public EventCallback<bool> IsInterfaceSelected { get; set; }

        /// <summary>
        /// First flushes any pending N.C.TempLogs and gives N.C a fresh list, then stops if
        /// N.C.Connected is false. It copies inputs into N.C.InputParams, awaits each step's script
        /// in order, then copies matching outputs back into command.Output.
        /// </summary>
        private async Task ExecuteCommand()
        {
            try
            {
                SaveLogs();
                N.C.TempLogs = new List<string>();
                if (!N.C.Connected)
                {
                    N.C.LogInfo("Disconnected, exiting");
                    return;
                }
                N.C.SetProgress(0);
                N.C.SessionID = api.sessionID;
                N.C.APIUrl = api.MainApiURL;
                // ECU inputs are copied before command inputs, so when both use the same Id the
                // command's value overwrites the ECU's.
                foreach (var v in ecu.Inputs)
                    N.C.InputParams[v.Id] = v.Value;
                foreach (var v in command.Input)
                    N.C.InputParams[v.Id] = v.Value;
                foreach (var v in command.Steps)
                {
                    await N.C.ExecuteScript(v.ScriptContent);
                }
                // Only keys that match an output Id are copied back; any other key in OutputParams
                // is ignored.
                foreach (var key in N.C.OutputParams.Keys)
                {
                    var outputParam = command.Output.Where(a => a.Id == key).FirstOrDefault();
                    if (outputParam != null)
                        outputParam.Value = N.C.OutputParams[key];
                }
            }
            catch (Exception e)
            {
                // Setting 100 hides the progress bar; the dialog shows the message followed by the
                // stack trace.
                N.C.SetProgress(100);
                ShowInformationDialog(e.Message + "\n\n" + e.StackTrace);
            }

            // This second flush writes the lines logged during the run, and it runs after a caught
            // exception as well.
            SaveLogs();
            // Awaits an empty job on Avalonia's UI thread, so the method returns only after that
            // thread has run it.
            await Dispatcher.UIThread.InvokeAsync(() => { });
        }

        /// <summary>
        /// The snapshot and clear happen synchronously, so lines logged afterwards go to the next
        /// flush. The write runs on the thread pool and the caller does not wait for it. Each flush
        /// writes a plain-text file and an encrypted copy of its UTF-8 bytes into "logs" under the
        /// current directory, named by time to the second. Any failure, including a missing "logs"
        /// folder, is only printed to the console.
        /// </summary>
        void SaveLogs()
        {
            if (N.C.TempLogs == null || N.C.TempLogs.Count == 0) return;
            // A copy is needed because the list is cleared on the next line, while the background
            // task reads the lines later.
            var saveCopy = N.C.TempLogs.ToList();
            N.C.TempLogs.Clear();
            Task.Run(() =>
            {
                try
                {
                    var logsString = string.Join("\n", saveCopy);
                    File.WriteAllText(Path.Combine("logs", $"log {DateTime.Now:yyyyMMdd_HHmmss}.txt"), logsString);
                    File.WriteAllBytes(Path.Combine("logs", $"log {DateTime.Now:yyyyMMdd_HHmmss}.dat"), cryptoService.Encrypt(Encoding.UTF8.GetBytes(logsString)));
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            });
        }

        void ConfigurePortsListener()
        {
            try
            {
                Console.WriteLine("Configure ports");
                // The callback may arrive on any thread; InvokeAsync moves the list update and the
                // re-render onto the component's context.
                N.C.MyLine = (string data) =>
                {
                    Console.WriteLine(data);
                    try
                    {
                        InvokeAsync(() =>
                        {
                            Infolines.Add(data);
                            StateHasChanged();
                        });
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                        Console.WriteLine(e.StackTrace);
                    }
                };

                // A handler that does nothing is assigned, so status reports are ignored by this
                // window.
                N.C.ChangeStatus = (N.PortInfo data) =>
                {
                };

                N.C.ProgressChanged = (int i) =>
                {
                    InvokeAsync(() =>
                    {
                        progress = i;
                        StateHasChanged();
                    });
                };

                // The handler is also kept in showMessageBox so Dispose can remove the same
                // delegate. The caller's thread blocks on Wait while MsgBox.MessageBox.Show runs
                // on the Avalonia UI thread. res starts as Ok and is overwritten by the dialog's
                // answer.
                N.C.ShowMessageBoxFunc += showMessageBox = (N.C.MessageBoxButtons buttons, string title, string message) =>
                {
                    N.C.MessageBoxResult res = N.C.MessageBoxResult.Ok;
                    Dispatcher.UIThread.InvokeAsync(async () =>
                   {
                       res = await MsgBox.MessageBox.Show(mainWindow, message, title, buttons);

                   }).Wait();
                    return res;
                };

                // Shows a QuestionWindow modally over mainWindow on the UI thread, blocks the
                // caller until it closes, and returns its Result; result starts as an empty
                // string.
                N.C.AskUserModal += askUser = (m) =>
                {
                    var result = "";
                    Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        var questionWindow = new QuestionWindow(m);
                        await questionWindow.ShowDialog(mainWindow).WaitAsync(CancellationToken.None);
                        result = questionWindow.Result;
                    }).Wait();
                    return result;
                };

                // The re-render recomputes the Connect and Disconnect disabled states from
                // N.C.Connected.
                N.C.ConnectedChanged += connectedChanged = () =>
                {
                    Console.WriteLine($"Conected changed to {N.C.Connected}");
                    try
                    {
                        InvokeAsync(StateHasChanged);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                        Console.WriteLine(e.StackTrace);
                    }
                };

                // Sets the banner fields and flag first, then asks for a render through
                // InvokeAsync, so this can be called from any thread.
                N.C.ShowUpdateMessage = (title, message) =>
                {
                    updateMessage = message;
                    updateMessageTitle = title;
                    showUpdateMessage = true;
                    InvokeAsync(StateHasChanged);
                };

                // Clears the banner flag and both texts and re-renders; this mirrors
                // ShowUpdateMessage.
                N.C.HideUpdateMessage = () =>
                {
                    showUpdateMessage = false;
                    updateMessage = "";
                    updateMessageTitle = "";
                    InvokeAsync(StateHasChanged);
                };

            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
            }
        }

        /// <summary>
        /// These fields hold the exact delegate instances that were added. -= removes only a
        /// matching instance, so a newly written lambda in Dispose would remove nothing.
        /// </summary>
        Func<N.C.MessageBoxButtons, string, string, N.C.MessageBoxResult> showMessageBox;
        Func<string, string> askUser;
        Action connectedChanged;

        /// <summary>The handlers this window added to the shared device callbacks go with it; the next window adds its own.</summary>
        public void Dispose()
        {
            N.C.ShowMessageBoxFunc -= showMessageBox;
            N.C.AskUserModal -= askUser;
            N.C.ConnectedChanged -= connectedChanged;
        }

        /// <summary>
        /// Read on every render to set the disabled attribute of the Connect and Disconnect
        /// buttons.
        /// </summary>
        static bool IsConnected()
        {
            return N.C.Connected;
        }

        static bool IsDisconnected()
        {
            return !N.C.Connected;
        }

        /// <summary>
        /// Each car-command button is disabled while N.C.EcuConnect is false.
        /// </summary>
        static bool IsEcuConnected()
        {
            return N.C.EcuConnect;
        }

        static bool IsEcuDisconnected()
        {
            return !N.C.EcuConnect;
        }


        /// <summary>
        /// Set only by MakeImages; while it is null, the images panel stays empty.
        /// </summary>
        private ProtocolNew myProt;
        private bool showUpdateMessage;

        /// <summary>
        /// Picks the ECU protocol whose Name equals serialSelectorService.Protocol, or null if none
        /// does. It resets that protocol's ImagesBase64 to an empty list and logs the protocol as
        /// JSON. ecu must be set before this is called.
        /// </summary>
        void MakeImages()
        {
            Console.WriteLine("Making image list for: " + serialSelectorService.Protocol);
            myProt = ecu.Protocols.FirstOrDefault(x => x.Name == serialSelectorService.Protocol);
            if (myProt == null) return;
            myProt.ImagesBase64 = new List<string>();
            Console.WriteLine(JsonSerializer.Serialize(myProt));
        }

        /// <summary>
        /// Clears the selected protocol and item, then tells the parent through IsInterfaceSelected
        /// that no interface is selected.
        /// </summary>
        private async Task Back()
        {
            serialSelectorService.Protocol = string.Empty;
            serialSelectorService.SelectedItem = null;
            await IsInterfaceSelected.InvokeAsync(false);
        }

        /// <summary>
        /// Session values are copied into N.C before the thread-pool hop. Library bytes are
        /// downloaded and cached on first use of a name, loaded as an assembly, and searched for
        /// the type LibraryName + "." + ActionClass. For example, "Demo" and "Reader" give
        /// "Demo.Reader". A new instance is made and ActionName is invoked with no arguments. If
        /// the type is absent nothing runs. A missing method makes GetMethod return null; the
        /// resulting exception, like a download or load failure, is logged through N.C.LogInfo and
        /// not thrown.
        /// </summary>
        private async Task CallCommand(ICarCommand command, bool mustBeConnected)
        {
            N.C.SessionID = api.sessionID;
            N.C.APIUrl = api.MainApiURL;
            // Task.Run keeps the download, assembly load and invoked method off the render
            // context, and the click handler awaits it.
            await Task.Run(async () =>
            {

                try
                {
                    Console.WriteLine("Calling command: " + command.Name);

                    if (!serialSelectorService.Libraries.ContainsKey(command.LibraryName))
                    {
                        await DownloadLibrary(command.LibraryName);
                    }
                    byte[] lib = serialSelectorService.Libraries[command.LibraryName];
                    Assembly assembly = Assembly.Load(lib);
                    var t = assembly.GetTypes().FirstOrDefault(x => x.FullName == command.LibraryName + "." + command.ActionClass);
                    if (t != null)
                    {
                        object instance = Activator.CreateInstance(t);
                        instance.GetType().GetMethod(command.ActionName).Invoke(instance, new object[] { });
                    }
                }
                catch (Exception e)
                {
                    N.C.LogInfo("Error: " + e.Message);
                }
            });
        }

        /// <summary>
        /// The bytes are cached under the library name, so later calls for the same name skip the
        /// download.
        /// </summary>
        async Task DownloadLibrary(string libraryName)
        {
            byte[] bytes = await client.ApiBrandsDownloadLibraryAsync(libraryName, api.sessionID);
            serialSelectorService.Libraries[libraryName] = bytes;
        }

        /// <summary>
        /// The early return matches the Save logs button, which is disabled while the log is empty.
        /// The lines are joined with "\n", encoded as UTF-8 and handed to the save dialog. An error
        /// is shown in the information dialog, and the finally block re-renders in every case.
        /// </summary>
        private async Task SaveLogsToFile()
        {
            if (Infolines.Count < 1) return;
            try
            {
                api.RefreshActivity();
                StateHasChanged();

                var text = string.Join("\n", Infolines);
                var fileBytes = Encoding.UTF8.GetBytes(text);

                await fileDialogService.SaveLogsDialog(fileBytes);
            }
            catch (Exception e)
            {
                ShowInformationDialog(e.Message);
            }
            finally
            {
                StateHasChanged();
            }
        }

        /// <summary>
        /// Each sequence number belongs to one call site and must stay the same across renders,
        /// because the diff matches frames by these numbers; loop bodies reuse theirs for every
        /// item.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (showUpdateMessage)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "load");
                builder.OpenElement(2, "p");
                builder.AddContent(3, updateMessageTitle);
                builder.CloseElement();
                builder.OpenElement(4, "p");
                builder.AddContent(5, updateMessage);
                builder.CloseElement();
                builder.CloseElement();
            }

            // The dialog is always part of the tree; OpenDialog alone decides whether it is
            // visible.
            builder.OpenComponent<BrileTia.Shared.InformationDialog>(6);
            builder.AddAttribute(7, "Message", _dialogMessage);
            builder.AddAttribute(8, "OpenDialog", _openDialog);
            builder.AddAttribute(9, "OpenDialogChanged", EventCallback.Factory.Create<bool>(this, (bool value) => { _openDialog = value; }));
            builder.CloseComponent();

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "actionButtons");

            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "class", "secondaryButton backButton");
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Back));
            builder.AddMarkupContent(15, "<i class=\"fa-solid fa-chevron-left\"></i>BACK");
            builder.CloseElement();

            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "class", "primaryButton");
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Infolines.Clear(); }));
            builder.AddContent(19, "Clear log");
            builder.CloseElement();

            builder.OpenElement(20, "button");
            builder.AddAttribute(21, "class", "primaryButton");
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveLogsToFile));
            builder.AddAttribute(23, "disabled", Infolines.Count < 1);
            builder.AddContent(24, "Save logs");
            builder.CloseElement();

            if (commandsConnect != null)
            {
                builder.OpenElement(25, "button");
                builder.AddAttribute(26, "class", "primaryButton");
                // Disabled while N.C.Connected is true; it calls SelectedCar.Connect through
                // CallCommand.
                builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CallCommand(serialSelectorService.SelectedCar.Connect, false)));
                builder.AddAttribute(28, "disabled", IsConnected());
                builder.AddContent(29, "Connect");
                builder.CloseElement();
            }

            if (commandsDisconnect != null)
            {
                builder.OpenElement(30, "button");
                builder.AddAttribute(31, "class", "primaryButton");
                builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CallCommand(serialSelectorService.SelectedCar.Disconnect, false)));
                builder.AddAttribute(33, "disabled", IsDisconnected());
                builder.AddContent(34, "Disconnect");
                builder.CloseElement();
            }

            builder.CloseElement();

            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "interfaceInfoContainer");
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "rowContainer");

            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "commandsPanel");
            // One button is drawn per car command. SelectedCar must be non-null here, or rendering
            // throws.
            foreach (var carCommand in serialSelectorService.SelectedCar.Commands)
            {
                var current = carCommand;
                builder.OpenElement(41, "button");
                builder.AddAttribute(42, "class", "primaryButton");
                builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CallCommand(current, true)));
                builder.AddAttribute(44, "disabled", IsEcuDisconnected());
                builder.AddContent(45, current.Name);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(46, "<div class=\"columnSeparator\"></div>");

            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "menuColumn");

            // Both bounds are exclusive, so the bar disappears at 0 and at 100.
            if (progress < 100 && progress > 0)
            {
                builder.OpenElement(49, "div");
                builder.AddAttribute(50, "class", "progress");
                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "class", "progressContent");
                builder.AddAttribute(53, "style", "width: " + progress.ToString() + "%");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "imagesPanel");
            if (myProt != null)
            {
                // Each entry of myProt.Images is used as-is as an img src.
                foreach (var image in myProt.Images)
                {
                    builder.OpenElement(56, "img");
                    builder.AddAttribute(57, "src", image);
                    builder.CloseElement();
                }
            }
            builder.CloseElement();

            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "log");
            builder.OpenElement(60, "div");
            // Each log line is rendered as encoded text in its own div.
            foreach (var line in Infolines)
            {
                builder.OpenElement(61, "div");
                builder.AddContent(62, line);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
