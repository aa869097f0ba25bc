/*
 * Connects Blazor components to the browser through IJSRuntime (clipboard, confirm, local storage,
 * logging, modals, file inputs), builds API clients on the configured base URL, and exposes
 * session and refresh state kept in the shared SessionIDCache and RefreshService. The constructor
 * starts a loop that wakes every 5 seconds. While doTimer is set, each pass checks running
 * processes against the restricted list and checks idle time since lastDate against
 * refreshService.minutesOfTimeout, and either check can send the user to /login. RefreshActivity
 * resets the idle clock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Microsoft.Extensions.Configuration;
using BrileTia.Services;
using Newtonsoft.Json;
using BrileTia.Controllers;

namespace BrileTia
{
    public class ApiService
    {
        public NavigationManager navigationManager;
        public IJSRuntime jSRuntime;
        public RefreshService refreshService;
        public InformationDialogService informationDialogService;
        /// <summary>
        /// Turns on the checks in RunTimer. The loop clears it itself before redirecting, so the
        /// checks stay off until something sets it again.
        /// </summary>
        public bool doTimer;
        /// <summary>
        /// Read from the "MainApiUrl" configuration key in the constructor and used as BaseUrl by
        /// getClient. The IConfiguration indexer gives null when the key is absent.
        /// </summary>
        public string MainApiURL = "";
        public string apiUrl { get; set; } = "";
        /// <summary>
        /// Process-wide singleton, so sessionID and Session are shared by every ApiService
        /// instance.
        /// </summary>
        SessionIDCache SIDCache = SessionIDCache.Instance();
        /// <summary>
        /// czas ostatniej aktywnosci 
        /// </summary>
        public DateTime lastDate { get; set; } = DateTime.Now;

        /// <summary>
        /// czas automatycnego odswiezania informacji o stacjach 
        /// </summary>
        public int StandardRefreshTime = 15;
        public API.Users loginUser { get; set; } = new API.Users();

        /// <summary>
        /// Names compared with Contains against the process list from LocalsController.
        /// SetRestrictedList replaces the whole array.
        /// </summary>
        string[] restricted = new string[] { 
            "teamviewer","teamviewer_setup","teamviewer_","vnc","tightvnc","ultravnc",
            "uplook.master","uplook.master.directpcclient",
            "usbserver","lmiguardiansvc","hamachi-2","hamachi-2-ui",
            "immobypass","radmin","famitrfc","rserver3",
            "clientoobe","srupdate","splashtop personal - remote desktop for windows",
            "strwinclt","stopper","sessionplayer",
            "mikogo-service","mikogo-screen-service","mikogo-host","aeroadmin",
            "virtualbox","taskmgr","snippingtool","anydesk","mstsc"
        };

        private readonly LoginMessageService loginMessageService;

        public ApiService(NavigationManager _navigationManager, IJSRuntime _JSRuntime, RefreshService _refreshService,LoginMessageService _loginMessageService, IConfiguration configuration, InformationDialogService _informationDialogService)
        {
            this.navigationManager = _navigationManager;
            this.jSRuntime = _JSRuntime;
            this.refreshService = _refreshService;
            this.loginMessageService = _loginMessageService;
            MainApiURL = configuration["MainApiUrl"];
            
            this.informationDialogService = _informationDialogService;
            // Started without awaiting, so the polling loop runs in the background for the
            // object's lifetime from construction on.
            RunTimer();
        }

        public string sessionID
        {
            get
            {
                return SIDCache.SessionID;
            }
            set
            {
                SIDCache.SessionID = value;
            }
        }

        public void CallRefresh()
        {
            refreshService.Refresh?.Invoke();
        }

        /// <summary>
        /// Assigning replaces the delegate stored in RefreshService rather than adding a handler.
        /// CallRefresh invokes it and does nothing while it is null.
        /// </summary>
        public Action refresh
        {
            get
            {
                return refreshService.Refresh;
            }
            set
            {
                refreshService.Refresh = value;
            }
        }

        public void Alert(string t)
        {
            informationDialogService.ShowInformationDialog(t);
        }

        public void CopyToClipboard(string t)
        {
            // The returned task is discarded, so the copy runs after this method has already
            // returned.
            jSRuntime.InvokeVoidAsync("copyToClipboard", t);
        }

        public async Task<bool> confirm(string pytanie)
        {
            return await jSRuntime.InvokeAsync<bool>("confirm", pytanie);
        }

        public void LocalStorageSet(string key, string value)
        {
            jSRuntime.InvokeVoidAsync("localStorage.setItem", key, value);
        }

        public async Task<string> LocalStorageGet(string key)
        {
            // localStorage.getItem yields null for a missing key, so the result is null in that
            // case.
            return await jSRuntime.InvokeAsync<string>("localStorage.getItem", key);
        }

        /// <summary>
        /// Builds a new HttpClient and client on every call, pointed at MainApiURL.
        /// </summary>
        public API.Client getClient()
        {
            HttpClient client = new HttpClient();
            API.Client c = new API.Client(client);
            
            c.BaseUrl = MainApiURL;
            return c;
        }

        public event EventHandler<string> SignalRMessage;
        public event EventHandler<string> SignalRTime;

        public void RefreshActivity()
        {
            Console.WriteLine("refreshing activity with no timer update");
            lastDate = DateTime.Now;
        }
        /// <summary>
        /// Also changes the timeout RunTimer compares against. For example, minutes = 30 means a
        /// redirect once more than 30 minutes pass without another refresh.
        /// </summary>
        public void RefreshActivity(int minutes)
        {
            Console.WriteLine($"refreshing activity with update timer to:{minutes}");
            refreshService.minutesOfTimeout = minutes;
            lastDate = DateTime.Now;
        }

        public void LogObject(object o)
        {
            jSRuntime.InvokeVoidAsync("Log", JsonConvert.SerializeObject(o, Formatting.Indented));
        }
        public void LogTable(object o)
        {
            jSRuntime.InvokeVoidAsync("LogTable", JsonConvert.SerializeObject(o, Formatting.Indented));
        }

        public API.Session Session { get { return SIDCache.Session; } set { SIDCache.Session = value; } }
        public string fileData { get; internal set; }
        public string file1 { get; internal set; }

        /// <summary>
        /// Returns false at the first restricted name found among the running processes and true if
        /// none matches. Despite the name, only processes are checked here.
        /// </summary>
        public bool CheckProcessesAndSession()
        {
            LocalsController lc = new();
            LocalsController.ProcessesInfo info = lc.GetProcesInfo();

            foreach (string process in restricted)
            {
                if (info.processes.Contains(process))
                {
                    return false;
                }
            }
            return true;
        }

        async void RunTimer()
        {
            while (true)
            {
                if (doTimer)
                {
                    // The inactivity check below still runs in the same pass after this redirect.
                    if (!CheckProcessesAndSession())
                    {
                        doTimer = false;
                        loginMessageService.HasMessage = true;
                        loginMessageService.Message = new MarkupString("You can't use app because you use Remote Desktop or Sharing software");
                        navigationManager.NavigateTo("/login", false);
                    }
                    // Example: lastDate 10:00, now 10:16, timeout 15 gives ms = 16 > 15, so the
                    // user is redirected. At exactly 15 nothing happens.
                    TimeSpan tms = DateTime.Now - lastDate;
                    double ms = tms.TotalMinutes;
                    Console.WriteLine($" inactivity time: {ms} of {refreshService.minutesOfTimeout}");
                    if (ms > refreshService.minutesOfTimeout)
                    {
                        Console.WriteLine($" inactivity time {ms}, redirecting to login");
                        doTimer = false;
                        navigationManager.NavigateTo("/login", false);
                    }
                }
                // The delay runs even while doTimer is false, so setting it again takes effect
                // within about 5 seconds.
                await Task.Delay(5000);
            }
        }

        public async Task<LocalsController.DeviceData> DeviceID(string pass)
        {
            LocalsController lc = new LocalsController();
            // The pass value is forwarded unchanged to LocalsController.GetDeviceData, which does
            // the work synchronously.
            return lc.GetDeviceData(pass);
        }

        public void AddPopup()
        {
        }
        public void OpenInputFile(string input)
        {
            // The "#" prefix makes the name an element-id selector for the JS side, as in
            // ModalShow and ModalHide.
            jSRuntime.InvokeVoidAsync("OpenInputFile", "#" + input);
        }

        public void ModalShow(string modal)
        {
            // Show and hide use the same JS function and differ only in the "show"/"hide"
            // argument.
            jSRuntime.InvokeVoidAsync("ShowModal", "#" + modal, "show");
        }
        public void ModalHide(string modal)
        {
            jSRuntime.InvokeVoidAsync("ShowModal", "#" + modal, "hide");
        }

        internal void SetRestrictedList(List<API.LockedProcess> lockedProcesses)
        {
           // A null list keeps the current names.
           if (lockedProcesses == null) return;
           // A non-null list, even an empty one, fully replaces them. An empty list leaves no
           // process restricted.
           restricted = lockedProcesses.Select(x => x.ProcessName).ToArray();
        }

        public class DeviceData
        {
            public string hardwareID { get; set; }
            public string md5 { get; set; }
        }
        public class ProcessesInfo
        {
            public List<string> processes { get; set; }
        }
        public class TokenInfo
        {
            public int? tokeny { get; set; }
        }
    }
}
