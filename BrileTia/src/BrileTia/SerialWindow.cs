/*
 * Builds a view for running one protocol's serial commands against an ECU. It loads the ECU
 * description and that protocol's command list through the API client. It then shows connect and
 * disconnect commands as top buttons, read and write commands in the left column, the protocol's
 * images, a log and a progress bar. Picking a command rebuilds the centre panel with its user
 * fields and runs its script steps through the static N.C engine. The engine reports log lines,
 * progress, connection changes and modal questions back through delegates that the constructor
 * wires before any command can run. Lines gathered in N.C.TempLogs are written to plain and
 * encrypted files before and after each run.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using MsgBox;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace BrileTia
{
    /// <summary>
    /// Per-view state lives here: the loaded ECU, the current command and four command lists that
    /// LoadCommands replaces on each load, while the N.C delegates set in ConfigurePortsListener
    /// point back at this instance.
    /// </summary>
    public class SerialWindow : Grid
    {
        static readonly double buttonMargin = 10;
        static readonly double panelMargin = 10;

        ApiService api;
        API.MenuList selectedItem;
        string protocol;
        /// <summary>
        /// Bound as logBox's ItemsSource; every change to it below is posted through
        /// Dispatcher.UIThread, because script callbacks arrive on other threads.
        /// </summary>
        System.Collections.ObjectModel.ObservableCollection<string> Infolines = new System.Collections.ObjectModel.ObservableCollection<string>();
        ProgressBar progressBar = new ProgressBar { Minimum = 0, Maximum = 100, Value = 0, Height = 20, HorizontalAlignment = HorizontalAlignment.Stretch, ShowProgressText = true, Margin = new Thickness(10, 0, 5, 5) };
        StackPanel topButtons = new StackPanel { Margin = new Thickness(panelMargin), Orientation = Orientation.Horizontal };
        StackPanel commandsPanel = new StackPanel { Margin = new Thickness(panelMargin), Orientation = Orientation.Vertical };
        StackPanel imagesPanel = new StackPanel { Margin = new Thickness(panelMargin), Orientation = Orientation.Vertical };
        StackPanel mainPanel = new StackPanel { Margin = new Thickness(panelMargin), Orientation = Orientation.Vertical };
        /// <summary>
        /// Each log string becomes a light TextBlock in a monospaced font, and the negative
        /// vertical margins pull neighbouring rows close together.
        /// </summary>
        ListBox logBox = new ListBox { Background = new SolidColorBrush(Colors.White), VerticalAlignment = VerticalAlignment.Stretch, FontFamily = "consolas", ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<string>((x, c) =>
         {
             return new TextBlock { Text = x, Margin = new Thickness(0, -5, 0, -25), FontWeight = FontWeight.Light };
         }, false) };

        windowBrowser wb;
        CryptoService cs;

        Grid mainGrid;

        API.Client client;
        API.EcuNew ecu;
        API.ProtocolNew protocolData;
        API.CommandNew command;
        List<API.CommandNew> commands;
        List<API.CommandNew> commandsRead;
        List<API.CommandNew> commandsWrite;
        List<API.CommandNew> commandsConnect;
        List<API.CommandNew> commandsDisconnect;
        string activetab = "";

        /// <summary>
        /// height is the total height the view gets, and the fifth grid row takes what is left of
        /// it. For height 800 that row is 800-50-5-110-5-80 = 550, so height must exceed 250 for
        /// the log row to be positive.
        /// </summary>
        public SerialWindow(ApiService api, API.MenuList selectedItem, string protocol, windowBrowser wb, CryptoService cs, double height)
        {
            this.api = api;
            this.selectedItem = selectedItem;
            this.protocol = protocol;
            logBox.ItemsSource = Infolines;
            this.wb = wb;
            this.cs = cs;

            var bordercolor = Colors.Silver;
            this.Background = new SolidColorBrush(Colors.White);
            // Rows are top buttons, divider, commands and images, divider, log and progress bar.
            // Columns are the 160-wide command column, an 11-wide divider, the stretching content
            // and a 5-wide edge.
            mainGrid = new Grid
            {
                VerticalAlignment = VerticalAlignment.Stretch,
                RowDefinitions = new RowDefinitions($"50,5,110,5,{height - 50 - 5 - 110 - 5 - 80},30"),
                ColumnDefinitions = new ColumnDefinitions("160,11,*,5")

            };
            mainGrid.Children.Add(topButtons.SetGrid(0, 0, 4, 1));
            mainGrid.Children.Add(new Grid { Background = new SolidColorBrush(bordercolor), Height = 1 }.SetGrid(1, 0, 4, 1));
            mainGrid.Children.Add(new Grid { Background = new SolidColorBrush(bordercolor), Height = 1 }.SetGrid(3, 2, 2, 1));
            mainGrid.Children.Add(new Grid { Background = new SolidColorBrush(bordercolor), Width = 1 }.SetGrid(2, 1, 1, 3));
            mainGrid.Children.Add(new StackPanel
            {
                Children =
                {
                    commandsPanel,
                    mainPanel
                }
            }.SetGrid(2, 0, 2, 1));
            mainGrid.Children.Add(imagesPanel.SetGrid(2, 2, 1, 1));
            mainGrid.Children.Add(logBox.SetGrid(4, 2, 1, 1));
            mainGrid.Children.Add(progressBar.SetGrid(5, 0, 3, 1));
            this.Children.Add(mainGrid);

            // The listener is wired first so the log, progress and connection callbacks exist
            // before any command button can be built or clicked.
            ConfigurePortsListener();
            // GenerateTopButtons is async void, so the constructor returns before the commands
            // have loaded and the panels stay empty until then.
            GenerateTopButtons();
        }

        /// <summary>
        /// Last percentage reported through N.C.ProgressChanged; it is written only inside the
        /// UI-thread callback.
        /// </summary>
        private int progress = 0;
        /// <summary>
        /// Refreshes the API client, reloads every command list and then rebuilds the top bar and
        /// the left column from those lists.
        /// </summary>
        public async void GenerateTopButtons()
        {
            topButtons.Children.Clear();
            client = api.getClient();
            api.RefreshActivity();

            // A failed load leaves the lists empty, so only Back, Clear log and the test buttons
            // are built below.
            try
            {
                await LoadCommands();
            }
            catch (Exception e)
            {
                api.Alert(e.Message);
            }

            // Both panel builders read the lists that LoadCommands just replaced, and they touch
            // controls, so they run on the UI thread.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                MakeTopPanel();
                MakeCommandsPanel();
            });
        }
        /// <summary>
        /// Lays out the top bar in a fixed order: Back, then one button per connect command, one
        /// per disconnect command, Clear log and finally the two test buttons.
        /// </summary>
        private void MakeTopPanel()
        {
            double buttonWidth = 140;
            topButtons.Children.Clear();

            topButtons.Children.Add(new Button { Content = "<= Back", Width = buttonWidth, Height = 50, Margin = new Thickness(0, buttonMargin, buttonMargin, buttonMargin), VerticalContentAlignment = VerticalAlignment.Center }.OnClick((b, e) =>
            {
                // Turns off N.C.ExceuteScriptLoop before swapping the browser's main element back
                // to windowBrowser.webV.
                N.C.ExceuteScriptLoop = false;
                wb.SetMainGridElement(windowBrowser.webV);
            }));

            foreach (var c in commandsConnect)
            {
                var button = new Button
                {
                    Content = c.Name,
                    Width = 120,
                    Height = 50,
                    Padding = new Thickness(5),
                    VerticalContentAlignment = VerticalAlignment.Center,
                }.OnClick((s, e) =>
                {
                    // Passing false means SelectCommand acts on a connect command only while
                    // N.C.Connected is false.
                    SelectCommand(c, false);
                });

                topButtons.Children.Add(button);
            }
            foreach (var c in commandsDisconnect)
            {
                // The "Disconnect" tag lets the ConnectedChanged handler enable these buttons only
                // while connected.
                var button = new Button
                {
                    Content = c.Name,
                    Width = 120,
                    Height = 50,
                    Padding = new Thickness(5),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Tag = "Disconnect"
                }.OnClick((s, e) =>
                {
                    SelectCommand(c, true);
                });

                topButtons.Children.Add(button);
            }

            topButtons.Children.Add(new Button { Content = "Clear log", Width = buttonWidth, Height = 50, Margin = new Thickness(buttonMargin), VerticalContentAlignment = VerticalAlignment.Center }.OnClick((b, e) =>
            {
                // The log collection is bound to logBox, so clearing it is posted to the UI
                // thread.
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    Infolines.Clear();
                });
            }));
            AddTestButton();
        }
        /// <summary>
        /// Builds a "Read" header with its buttons and a 10-high spacer, then a "Write" header with
        /// its buttons. A group with no commands gets neither header nor spacer, so 2 reads and 0
        /// writes give a label, two buttons and the spacer.
        /// </summary>
        private void MakeCommandsPanel()
        {
            commandsPanel.Children.Clear();

            if (commandsRead.Count > 0)
            {
                commandsPanel.Children.Add(new Label { Content = "Read", FontWeight = FontWeight.Bold, FontSize = 12, Margin = new Thickness(0, 0, 0, 0) });
                foreach (var c in commandsRead)
                {
                    MakeCommandButton(c);
                }
                commandsPanel.Children.Add(new Grid { Height = 10 });
            }
            if (commandsWrite.Count > 0)
            {
                commandsPanel.Children.Add(new Label { Content = "Write", FontWeight = FontWeight.Bold, FontSize = 12, Margin = new Thickness(0, 0, 0, 0) });
                foreach (var c in commandsWrite)
                {
                    MakeCommandButton(c);
                }
            }
            // MakeImages is async void, so this method returns before any image has downloaded.
            MakeImages();
        }

        /// <summary>
        /// Finds the protocol by name in the loaded ECU and adds one thumbnail button per image
        /// URL. Downloads run one after another, so buttons appear in list order. A protocol that
        /// is missing or has a null image list leaves the panel empty.
        /// </summary>
        private async void MakeImages()
        {
            Console.WriteLine("Making image list for: " + protocol);

            imagesPanel.Children.Clear();

            var p = ecu.Protocols.FirstOrDefault(x => x.Name == protocol);
            if (p == null)
            {
                return;
            }
            Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(p));
            if (p.Images == null)
            {
                return;
            }
            // The hint label appears only when at least one image URL is listed.
            if (p?.Images.Count > 0)
            {
                imagesPanel.Children.Add(new Label { Content = "Click on image to enlarge", FontWeight = FontWeight.Bold, Margin = new Thickness(0, 0, 0, 5) });
            }
            StackPanel buttonsPanel = new StackPanel { Orientation = Orientation.Horizontal };
            imagesPanel.Children.Add(buttonsPanel);
            foreach (var image in p?.Images)
            {
                try
                {
                    Console.WriteLine(" " + image);
                    // A failed download or an undecodable image throws into the empty catch below,
                    // so only that image is skipped and the loop moves on to the next URL.
                    var img = await DownloadImage(image);
                    Bitmap f = new Bitmap(new MemoryStream(img));

                    // The awaits can resume off the UI thread, so adding the button is posted
                    // through Dispatcher.UIThread.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        buttonsPanel.Children.Add(new Button
                        {
                            HorizontalAlignment = HorizontalAlignment.Stretch,
                            Background = new SolidColorBrush(Colors.WhiteSmoke),
                            Content = new StackPanel { Children = { new Image { Source = f, Height = 70 } } }
                        }.OnClick((s, e) =>
                        {
                            Console.WriteLine("Selected image is: " + image);
                            // The enlarged view reuses the same decoded bitmap and opens as a
                            // dialog owned by wb.
                            WindowImage wim = new WindowImage(f);
                            wim.ShowDialog(wb);
                        }));
                    });
                }
                catch { }

            }
        }
        /// <summary>
        /// Returns the response body as raw bytes; GetByteArrayAsync throws HttpRequestException on
        /// a non-success status, and MakeImages catches it.
        /// </summary>
        private async Task<byte[]> DownloadImage(string url)
        {
            HttpClient httpClient = new HttpClient();

            Console.WriteLine("Image url is: " + url);

            return await httpClient.GetByteArrayAsync(url);
        }

        /// <summary>
        /// Rebuilds the centre panel from the current command. It runs once on selection and again
        /// after each execution, so output values refresh. A null command leaves the panel empty,
        /// and any exception is only printed, never rethrown.
        /// </summary>
        private void MakeMainPanel()
        {
            Console.WriteLine("Making main panel");
            Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(command));
            try
            {
                mainPanel.Children.Clear();

                if (command == null)
                {
                    return;
                }
                mainPanel.Children.Add(new Label { Margin = new Thickness(10), Content = "Selected command is: " + command.Name, FontSize = 12, FontWeight = FontWeight.Bold });

                if (command.Input != null)
                {
                    if (command.Input.Count() > 0)
                    {
                        mainPanel.Children.Add(new Label { Content = "Input", FontWeight = FontWeight.Bold });
                    }
                    foreach (var i in command.Input)
                    {
                        MakeInputField(i);
                    }
                }
                // The command runs on the thread pool, so long script steps and the blocking
                // message box callbacks do not freeze the UI thread.
                mainPanel.Children.Add(new Button { Content = "Execute command" }.OnClick((s, e) =>
                {
                    Task.Run(() => { ExecuteCommand(); });
                }));

                if (command.Output != null)
                {
                    if (command.Output.Count() > 0)
                    {
                        mainPanel.Children.Add(new Label { Content = "Output", FontWeight = FontWeight.Bold });
                    }
                    foreach (var i in command.Output)
                    {
                        MakeOutputField(i);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
            }
        }
        /// <summary>
        /// Only parameters of type "user" get a field. Each keystroke writes the text back into the
        /// parameter's Value, and ExecuteCommand later copies that Value into N.C.InputParams under
        /// the parameter's Id.
        /// </summary>
        private void MakeInputField(API.CommandNewParameter i)
        {
            if (i.Type != "user")
            {
                return;
            }
            Console.WriteLine("Making input field for: " + i.Name);
            mainPanel.Children.Add(new Label { Margin = new Thickness(10), Content = i.Name });
            var tb = new TextBox { Text = i.Value, HorizontalAlignment = HorizontalAlignment.Stretch };
            mainPanel.Children.Add(tb);
            tb.TextChanged += (s, e) =>
            {
                i.Value = tb.Text;
            };
            mainPanel.Children.Add(new Grid { Margin = new Thickness(2), Height = 1, Background = new SolidColorBrush(Colors.Gray) });
        }
        /// <summary>
        /// Shows the Value the parameter held when the panel was built. Results appear only after
        /// ExecuteCommand stores them and calls MakeMainPanel again.
        /// </summary>
        private void MakeOutputField(API.CommandNewParameter i)
        {
            if (i.Type != "user")
            {
                return;
            }
            mainPanel.Children.Add(new Label { Margin = new Thickness(10), Content = i.Name });
            var label = new Label { HorizontalAlignment = HorizontalAlignment.Stretch, Content = i.Value };
            mainPanel.Children.Add(label);
            mainPanel.Children.Add(new Grid { Margin = new Thickness(2), Height = 1, Background = new SolidColorBrush(Colors.Gray) });
        }



        /// <summary>
        /// The starting enabled state comes from N.C.Connected when the button is built, and later
        /// changes come from the ConnectedChanged handler, which walks commandsPanel's children.
        /// </summary>
        private void MakeCommandButton(API.CommandNew c)
        {
            var button = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(2, 2, 7, 2),
                Content = c.Name,
                IsEnabled = N.C.Connected

            }.OnClick((s, e) =>
            {
                // Read and write commands pass true, so SelectCommand ignores them while
                // disconnected.
                SelectCommand(c, true);
            });

            commandsPanel.Children.Add(button);
        }
        /// <summary>
        /// The first button flips N.C.Connected and raises ConnectedChanged by hand, which enables
        /// or disables the buttons without a port. The second pushes a timestamped line through
        /// N.C.LogInfo into the log.
        /// </summary>
        private void AddTestButton()
        {
            var button = new Button
            {
                Content = "test",
                Width = 100,
                Height = 50,
                Margin = new Thickness(buttonMargin),

            }.OnClick((s, e) =>
            {
                N.C.Connected = !N.C.Connected;
                N.C.ConnectedChanged?.Invoke();
            });
            topButtons.Children.Add(button);

            var button2 = new Button
            {
                Content = "test log",
                Width = 100,
                Height = 50,
                Margin = new Thickness(buttonMargin),

            }.OnClick((s, e) =>
            {
                N.C.LogInfo($"Log from {DateTime.Now}");
            });
            topButtons.Children.Add(button2);
        }



        /// <summary>
        /// Hooks this view into the static N.C engine. MyLine, ChangeStatus and ProgressChanged are
        /// assigned with =, so a newer view replaces them. ShowMessageBoxFunc, AskUserModal and
        /// ConnectedChanged are added with +=, so each constructed view adds one more handler.
        /// </summary>
        private async void ConfigurePortsListener()
        {
            Console.WriteLine("Configure ports");
            try
            {
                {
                    // Each engine line goes to the console and is appended to the log on the UI
                    // thread. The newest entry is then selected.
                    N.C.MyLine = (data) =>
                    {
                        Console.WriteLine(data);
                        try
                        {
                            Dispatcher.UIThread.InvokeAsync(async () =>
                            {
                                Infolines.Add(data);
                                logBox.SelectedIndex = Infolines.Count - 1;
                            });
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e.Message);
                            Console.WriteLine(e.StackTrace);
                        }
                    };
                    N.C.ChangeStatus = (N.PortInfo data) =>
                    {
                    };
                    // The engine's value is used directly as the bar value, and the bar's range is
                    // 0 to 100.
                    N.C.ProgressChanged = (i) =>
                    {
                        Dispatcher.UIThread.InvokeAsync(async () =>
                       {
                           progress = i;
                           progressBar.Value = progress;
                       });
                    };

                    // The engine calls this off the UI thread. Wait blocks that caller until the
                    // user closes the box, and the result starts as No before the box returns.
                    N.C.ShowMessageBoxFunc += (buttons, title, message) =>
                    {
                        N.C.MessageBoxResult result = N.C.MessageBoxResult.No;
                        Dispatcher.UIThread.InvokeAsync(async () =>
                        {
                            result = await MessageBox.Show(wb, message, title, buttons);
                        }).Wait();
                        return result;
                    };
                    // Uses the same blocking pattern as the message box. The caller gets
                    // QuestionWindow.Result after the dialog closes, or "" if the result was never
                    // set.
                    N.C.AskUserModal += (m) =>
                    {
                        string result = "";
                        Dispatcher.UIThread.InvokeAsync(async () =>
                        {
                            QuestionWindow w = new QuestionWindow(m);
                            await w.ShowDialog(wb).WaitAsync(default);
                            result = w.Result;
                        }).Wait();
                        return result;
                    };
                    // Read and write buttons follow N.C.Connected. In the top bar, buttons tagged
                    // "Disconnect" are enabled only while connected, and buttons tagged "Connect"
                    // only while disconnected.
                    N.C.ConnectedChanged += delegate
                    {
                        Console.WriteLine($"Conected changed to {N.C.Connected}");
                        try
                        {
                            Dispatcher.UIThread.InvokeAsync(async () =>
                            {
                                foreach (var c in commandsPanel.Children)
                                {
                                    try
                                    {
                                        if (c is Button)
                                        {
                                            (c as Button).IsEnabled = N.C.Connected;
                                        }
                                    }
                                    catch { }

                                }
                                foreach (var c in topButtons.Children.Where(x => x is Button))
                                {
                                    var b = c as Button;
                                    if (b.Tag == "Connect")
                                    {
                                        b.IsEnabled = !N.C.Connected;
                                    }
                                    if (b.Tag == "Disconnect")
                                    {
                                        b.IsEnabled = N.C.Connected;
                                    }
                                }
                            });
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e.Message);
                            Console.WriteLine(e.StackTrace);
                        }
                    };
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
            }
        }

        /// <summary>
        /// Clears the current command and all lists before the requests, so a failed request leaves
        /// empty lists. It then fetches the ECU, picks the protocol by name and requests all of its
        /// command ids in one call.
        /// </summary>
        private async Task LoadCommands()
        {
            command = null;
            commands = new List<API.CommandNew>();
            commandsConnect = new List<API.CommandNew>();
            commandsDisconnect = new List<API.CommandNew>();
            commandsRead = new List<API.CommandNew>();
            commandsWrite = new List<API.CommandNew>();
            activetab = "";

            ecu = await client.ProtocolEcunewAsync(selectedItem.TopName, selectedItem.Id, api.sessionID);
            protocolData = ecu.Protocols.Where(a => a.Name == protocol).FirstOrDefault();
            // An unknown protocol name leaves every list empty, so only the fixed buttons are
            // built.
            if (protocolData != null)
            {
                // Ids are joined with a trailing "|" in Read, Write, Connect, Disconnect order.
                // Read ["a"], Write [], Connect ["c1"] and Disconnect ["d1"] give "a|c1|d1|".
                string serials = "";
                if (protocolData.Read == null)
                {
                    protocolData.Read = new List<string>();
                }
                if (protocolData.Write == null)
                {
                    protocolData.Write = new List<string>();
                }
                if (protocolData.Connect == null)
                {
                    protocolData.Connect = new List<string>();
                }
                if (protocolData.Disconnect == null)
                {
                    protocolData.Disconnect = new List<string>();
                }

                foreach (var c in protocolData.Read)
                {
                    serials += c + "|";
                }
                foreach (var c in protocolData.Write)
                {
                    serials += c + "|";
                }
                foreach (var c in protocolData.Connect)
                {
                    serials += c + "|";
                }
                foreach (var c in protocolData.Disconnect)
                {
                    serials += c + "|";
                }
                // One request returns the commands for all four groups, and GetCommands then sorts
                // them back into each group by id.
                commands = await client.ProtocolEcucommandAsync(serials, api.sessionID);

                commandsConnect = GetCommands(commands, protocolData.Connect);
                commandsDisconnect = GetCommands(commands, protocolData.Disconnect);
                commandsRead = GetCommands(commands, protocolData.Read);
                commandsWrite = GetCommands(commands, protocolData.Write);
            }
        }
        /// <summary>
        /// Keeps the order of the ids in comm rather than the response order. Ids with no returned
        /// command are dropped, a repeated id yields the same command twice, and duplicate ids in
        /// the response resolve to the first match. For ids ["x","y"] with only x returned, the
        /// result is [x].
        /// </summary>
        private List<API.CommandNew> GetCommands(List<API.CommandNew> commands, List<string> comm)
        {
            List<API.CommandNew> ret = new List<API.CommandNew>();
            foreach (string c in comm)
            {
                var com = commands.Where(a => a.Id == c).FirstOrDefault();
                if (com != null)
                {
                    ret.Add(com);
                }
            }
            return ret;
        }
        /// <summary>
        /// The two checks allow a command only when N.C.Connected equals MustBeConnected. Connect
        /// commands pass false and work only while disconnected; every other command passes true
        /// and works only while connected.
        /// </summary>
        private void SelectCommand(API.CommandNew c, bool MustBeConnected)
        {
            try
            {
                if (!N.C.Connected)
                {
                    if (MustBeConnected)
                    {
                        return;
                    }
                }
                else
                {
                    if (!MustBeConnected)
                    {
                        return;
                    }
                }

                command = c;
                // A null Input becomes an empty list, so the user-parameter count below and the
                // input copy in ExecuteCommand can iterate it.
                command.Input ??= new List<API.CommandNewParameter>();
                MakeMainPanel();
                // A command with no "user" parameters runs at once on the thread pool. Otherwise
                // it waits for the Execute button, so the user can fill the fields first.
                if (command.Input.Where(a => a.Type == "user").Count() == 0)
                {
                    Task.Run(() => { ExecuteCommand(); });
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
            }
        }

        /// <summary>
        /// Flushes earlier log lines, starts a fresh TempLogs list and hands the session and API
        /// URL to the engine. It copies inputs, awaits each script step in order, then copies the
        /// engine's outputs onto the command's output parameters. Logs are saved and the panel
        /// rebuilt whether the steps succeed or throw.
        /// </summary>
        private async Task ExecuteCommand()
        {
            try
            {
                SaveLogs();
                N.C.TempLogs = new List<string>();

                // Connect commands are the ones that run while disconnected.
                if (!N.C.Connected && !commandsConnect.Contains(command))
                {
                    N.C.LogInfo("Disconnected, exiting");
                    return;
                }

                N.C.SetProgress(0);

                N.C.SessionID = api.sessionID;
                N.C.APIUrl = api.MainApiURL;

                // ECU-wide inputs go in first and the command's inputs second, so a command
                // parameter with the same Id overrides the ECU value.
                foreach (API.CommandNewParameter i in ecu.Inputs)
                {
                    N.C.InputParams[i.Id] = i.Value;
                }

                foreach (API.CommandNewParameter i in command.Input)
                {
                    N.C.InputParams[i.Id] = i.Value;
                }
                // Steps run strictly in sequence, and each script finishes before the next one
                // starts.
                foreach (var step in command.Steps)
                {
                    await N.C.ExecuteScript(step.ScriptContent);
                }
                // Output keys are matched to the command's Output entries by Id; keys with no
                // matching parameter are ignored.
                foreach (var idx in N.C.OutputParams.Keys)
                {
                    var o = command.Output.Where(a => a.Id == idx).FirstOrDefault();
                    if (o != null)
                    {
                        o.Value = N.C.OutputParams[idx];
                    }
                }
            }
            catch (Exception e)
            {
                // On failure the bar is pushed to 100 before the alert shows the message and stack
                // trace.
                N.C.SetProgress(100);
                api.Alert(e.Message + "\n\n" + e.StackTrace);
            }
            // Runs after success or failure, so lines logged by the steps reach the files either
            // way.
            SaveLogs();
            // The rebuild shows the new output values, and it is posted to the UI thread because
            // this method runs on the thread pool.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                MakeMainPanel();
            });
        }
        /// <summary>
        /// Moves the collected engine lines into a ".txt" file and an encrypted ".dat" file in the
        /// relative "logs" folder, both named with a timestamp to the second. It does nothing when
        /// TempLogs is null or empty.
        /// </summary>
        private void SaveLogs()
        {
            if (N.C.TempLogs == null)
            {
                return;
            }
            if (N.C.TempLogs.Count == 0)
            {
                return;
            }
            // A copy is taken before Clear, so the background write keeps its own list and lines
            // logged meanwhile go into the next flush.
            var temp = N.C.TempLogs.ToList();
            N.C.TempLogs.Clear();
            // File writing runs on the thread pool. File.WriteAllText does not create the folder,
            // so a missing "logs" directory throws DirectoryNotFoundException, which is only
            // printed.
            Task.Run(() =>
            {
                try
                {
                    var logText = string.Join("\n", temp);
                    File.WriteAllText(System.IO.Path.Combine("logs", $"log {DateTime.Now.ToString("yyyyMMdd_HHmmss")}.txt"), logText);
                    // The same UTF-8 text is passed through cs.Encrypt and the returned bytes are
                    // written as the .dat file.
                    File.WriteAllBytes(System.IO.Path.Combine("logs", $"log { DateTime.Now.ToString("yyyyMMdd_HHmmss")}.dat"), cs.Encrypt(Encoding.UTF8.GetBytes(logText)));
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            });
        }
    }
}
