/*
 * Static hub shared by scripts and the host UI. It runs C# scripts through Roslyn with references
 * to the loaded assemblies and forwards port calls to the PortManager singleton. It also keeps a
 * timestamped in-memory log and holds parameter dictionaries that carry values and files between
 * scripts and the host. Dialogs, message boxes, progress and connection notices go through
 * delegate fields assigned from outside. Every delegate call here except the one in AskUser is
 * null-conditional, so an unset hook yields null or does nothing.
 */
using Koparka;
using Microsoft.CodeAnalysis.Scripting;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Microsoft.CodeAnalysis.CSharp.Scripting;


namespace N
{
    public static class C
    {
        /// <summary>
        /// DEBUG lines go only to TempLogs; INFO lines are also pushed to MyLine.
        /// </summary>
        public enum LogLevel { DEBUG, INFO };
        public static Action<string>? MyLine;
        public static Action<string>? MyLastLine;
        public static Action<PortInfo>? ChangeStatus;

        /// <summary>
        /// The file helpers below read InputParams and write OutputParams, storing files as JSON
        /// strings. GlobalParams and GlobalParamsObject are reset together by CleanGlobals.
        /// </summary>
        public static Dictionary<string, string> InputParams = new Dictionary<string, string>();
        public static Dictionary<string, string> OutputParams = new Dictionary<string, string>();
        public static Dictionary<string, string> GlobalParams = new Dictionary<string, string>();
        public static Dictionary<string, object> GlobalParamsObject = new Dictionary<string, object>();
        public static string SessionID = "";
        public static string APIUrl = "";
        public static string VinServiceUrl = "https://vin-service.example/";
        public static bool ExceuteScriptLoop = false;

        /// <summary>
        /// Built once, on the first ExecuteScript call, then reused.
        /// </summary>
        static ScriptOptions? scriptOptions;
        public static Action<int> ProgressChanged;
        public static Action<string, string>? ShowUpdateMessage;
        public static Action HideUpdateMessage;
        public static Action ConnectedChanged;
        public static Action EcuConnectChanged;

        public static Func<string, byte[]> OpenFileModal;
        public static Func<string, string> OpenFileModalOnlyPath;
        public static Action<string, byte[]> SaveFileModal;
        public static Func<string, string, string> SaveFileModalOnlyPath;
        public static Func<MessageBoxButtons, string, string, MessageBoxResult> ShowMessageBoxFunc;
        public static Func<string, string>? AskUserModal;

        /// <summary>
        /// In-memory log written by Log. Each entry is "HH:mm:ss.fff" followed by a level prefix
        /// and the text.
        /// </summary>
        public static List<string> TempLogs = new List<string>();

        /// <summary>
        /// Options are built lazily, so scripts can see every non-dynamic assembly loaded at the
        /// time of the first call; assemblies loaded later are not added. The script's final
        /// expression must yield a string, which becomes the awaited result.
        /// </summary>
        public static async Task<string> ExecuteScript(string v)
        {
            if (scriptOptions == null)
            {
                MakeScriptOptions();
            }
            // Makes sure a logs folder exists under the current directory before the script runs.
            checkLogFolder();
            return await CSharpScript.EvaluateAsync<string>($@"{v}", scriptOptions);
        }

        static void MakeScriptOptions()
        {
            scriptOptions = ScriptOptions.Default;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Dynamic assemblies are skipped because they have no file image that a metadata
                // reference could load.
                if (!assembly.IsDynamic)
                {
                    scriptOptions = scriptOptions.AddReferences(assembly);
                }
            }
        }

        /// <summary>
        /// Each forwarder resolves the singleton on every call, so the first one also starts
        /// PortManager's status loop.
        /// </summary>
        public static List<string> GetPorts() => PortManager.Instance().GetPorts();
        public static string OpenPort(string portName, bool withReceive) => PortManager.Instance().OpenPort(portName, withReceive);
        public static void ClosePort() => PortManager.Instance().ClosePort();
        public static void ReceivingStart() => PortManager.Instance().ReceivingStart();
        public static void ReceivingStop() => PortManager.Instance().ReceivingStop();
        public static void SetCallback(Action<byte[]> callback) => PortManager.Instance().SetCallback(callback);
        public static PortInfo Status() => PortManager.Instance().Status();
        public static void SendCommand(UInt16 command, byte[] payload) => PortManager.Instance().SendCommand(command, payload);
        public static byte[] SendAndReciveCommand(UInt16 command, byte[] payload) => PortManager.Instance().SendAndReciveCommand(command, payload);
        public static byte[] Receive() => PortManager.Instance().Receive();
        public static void ClearInputBuf() => PortManager.Instance().ClearInputBuf();


        public static void Log(string line) { Log(LogLevel.DEBUG, line); }
        public static void LogDebug(string line) { Log(LogLevel.DEBUG, line); }

        public static void LogInfo(string line) { Log(LogLevel.INFO, line); }
        /// <summary>
        /// INFO text goes to MyLine before the prefix is added, so the UI sees the bare line. The
        /// stored copy gets " :I: " or " : : ". Failures while storing are swallowed and never
        /// reach the caller.
        /// </summary>
        public static void Log(LogLevel level, string line)
        {
            if (level == LogLevel.INFO)
            {
                MyLine?.Invoke(line);
                line = " :I: " + line;
            }
            else
            {
                line = " : : " + line;
            }

            try
            {
                if (TempLogs == null)
                    TempLogs = new List<string>();

                TempLogs.Add($"{DateTime.Now.ToString("HH:mm:ss.fff")}{line}");
            }
            catch { }
        }

        public static void LastLineInLog(string line)
        {
            MyLastLine?.Invoke(line);
        }

        static void checkLogFolder()
        {
            if (!Directory.Exists("logs"))
                Directory.CreateDirectory("./logs");
        }
        public static void CleanGlobals()
        {
            // Fresh dictionaries replace the old ones, so any reference taken before the call
            // still sees the previous contents.
            GlobalParams = new Dictionary<string, string>();
            GlobalParamsObject = new Dictionary<string, object>();
        }

        /// <summary>
        /// Only 0 through 100 inclusive reach ProgressChanged; values such as -1 or 101 are dropped
        /// silently.
        /// </summary>
        public static void SetProgress(int i)
        {
            if (i < 0)
                return;

            if (i > 100)
                return;

            ProgressChanged?.Invoke(i);
        }


        /// <summary>
        /// Blocks on the async client call with .Result, so failures surface as an
        /// AggregateException wrapping the real error. A new HttpClient is created for each call.
        /// </summary>
        public static VinData KoparkaSend(string model, string vin, List<string> ramki)
        {
            Client client = new Client(VinServiceUrl, new HttpClient());
            KoparkaRequest request = new KoparkaRequest()
            {
                SessionID = C.SessionID,
                Vin = vin,
                Ramki = ramki,
                Model = model
            };

            return client.ApiKoparkaStartrequestAsync(request).Result;
        }

        /// <summary>
        /// Queries the service by VIN and the current SessionID, blocking the same way as
        /// KoparkaSend.
        /// </summary>
        public static VinData KoparkaCheckStatus(string vin)
        {
            Client client = new Client(VinServiceUrl, new HttpClient());
            return client.ApiKoparkaStatusofrequestAsync(vin, C.SessionID).Result;
        }

        /// <summary>
        /// Blocking GET that copies the body into a byte array. The status code is not checked, so
        /// whatever body the server returns comes back as data.
        /// </summary>
        public static byte[] HttpGet(string url)
        {
            HttpClient httpClient = new HttpClient();

            var stream = httpClient.GetAsync(url).Result.Content.ReadAsStream();

            MemoryStream memoryStream = new MemoryStream();
            stream.CopyTo(memoryStream);

            stream.Dispose();

            var bytes = memoryStream.ToArray();

            memoryStream.Dispose();

            return bytes;
        }
        /// <summary>
        /// Newtonsoft writes the byte array as a base64 string inside the JSON. An existing entry
        /// under the same name is overwritten.
        /// </summary>
        public static void FileForClient(string paramName, string fileName, byte[] data)
        {
            string file = JsonConvert.SerializeObject(new FileForDownload() { FileName = fileName, Data = data });

            if (!OutputParams.ContainsKey(paramName) )
                OutputParams.Add(paramName, file);
            else
                OutputParams[paramName] = file;
        }

        /// <summary>
        /// A missing parameter gives an empty object, with null FileName and Data, instead of null.
        /// Null comes back only when the stored JSON itself is null.
        /// </summary>
        public static FileForDownload? GetFileFromInputParam(string paramName)
        {
            if (!InputParams.ContainsKey(paramName))
                return new FileForDownload();
            return JsonConvert.DeserializeObject<C.FileForDownload>(InputParams[paramName]);
        }

        /// <summary>
        /// Behaves the same as HttpGet.
        /// </summary>
        public static byte[] UrlReadAllBytes(string url)
        {
            HttpClient httpClient = new HttpClient();

            var stream = httpClient.GetAsync(url).Result.Content.ReadAsStream();

            MemoryStream memoryStream = new MemoryStream();
            stream.CopyTo(memoryStream);

            stream.Dispose();

            var bytes = memoryStream.ToArray();

            memoryStream.Dispose();

            return bytes;

        }
        public static void UrlWriteAllBytes(string url, byte[] data)
        {
            throw new Exception("UrlWriteAllBytes not implemented");

        }

        public class FileForDownload
        {
            public string FileName { get; set; }
            public byte[] Data { get; set; }
        }


        private static bool _connected = false;

        private static bool _EcuConnect = false;

        /// <summary>
        /// The setter raises ConnectedChanged on every assignment, even when the value does not
        /// change; EcuConnect below works the same way.
        /// </summary>
        public static bool Connected
        {
            get => _connected;
            set
            {
                _connected = value;
                ConnectedChanged?.Invoke();

            }
        }

        public static bool EcuConnect
        {
            get => _EcuConnect;
            set
            {
                _EcuConnect = value;
                EcuConnectChanged?.Invoke();

            }
        }

        /// <summary>
        /// Returns null when no OpenFileModal handler is set; the console lines bracket the wait
        /// for the handler.
        /// </summary>
        public static byte[] OpenFileDialog(string ext = "")
        {
            Console.WriteLine("Czekamy na plik");
            var res = OpenFileModal?.Invoke(ext);
            Console.WriteLine("Plik przyszedł");
            return res;
        }

        public static void SaveFileDialog(byte[] file, string ext = "")
        {
            SaveFileModal?.Invoke(ext, file);
        }

        public static string? OpenFileDialogOnlyPath(string ext = "")
        {
            return OpenFileModalOnlyPath?.Invoke(ext);
        }
        public static string SaveFileDialogOnlyPath(string filename = "", string ext = "")
        {
            return SaveFileModalOnlyPath?.Invoke(filename, ext);
        }

        /// <summary>
        /// Posts a JSON MenuFile carrying only Path to APIUrl plus /Protocol/MenuFile, with
        /// SessionID in the query. A non-success status throws, and a response that deserializes to
        /// null yields null.
        /// </summary>
        public static byte[] GetFromConfig(string path)
        {
            MenuFile menuFile = new MenuFile() { Path = path };

            string uploadObj = JsonConvert.SerializeObject(menuFile);
            StringContent uploadBody = new StringContent(uploadObj, Encoding.UTF8, "application/json");
            HttpClient httpClient = new HttpClient();

            var response = httpClient.PostAsync(APIUrl + "/Protocol/MenuFile?SessionID=" + C.SessionID, uploadBody).Result;
            response.EnsureSuccessStatusCode();

            var contentString = response.Content.ReadAsStringAsync().Result;

            var returnObj = JsonConvert.DeserializeObject<MenuFile>(contentString);
            return returnObj?.Data;


        }

        /// <summary>
        /// The delegate takes its arguments in a different order: buttons first, then title, then
        /// message.
        /// </summary>
        public static MessageBoxResult? ShowMessageBox(string title, string message, MessageBoxButtons buttons)
        {
            return ShowMessageBoxFunc?.Invoke(buttons, title, message);

        }
        public class MenuFile
        {
            public string Path { get; set; }
            public string Message { get; set; }

            public bool Result { get; set; }
            public byte[] Data { get; set; }

        }

        /// <summary>
        /// Unlike the other hooks, this call is not null-conditional, so AskUserModal must be set
        /// before use.
        /// </summary>
        public static string AskUser(string message)
        {
            return AskUserModal.Invoke(message);
        }


        public enum MessageBoxButtons
        {
            Ok,
            OkCancel,
            YesNo,
            YesNoCancel
        }
        public enum MessageBoxResult
        {
            Ok,
            Cancel,
            Yes,
            No,
            Unknown
        }
    }
}
