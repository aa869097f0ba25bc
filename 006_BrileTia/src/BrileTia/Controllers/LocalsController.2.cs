using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace BrileTia.Controllers
{
    public class LocalsController : ControllerBase
    {

        [HttpGet]
        [Route("test")]
        [Produces("text/plain")]
        public string Test() {
            return $"this is a test call form {DateTime.Now}";
        }

        [HttpGet]
        [Route("localapi/getDeviceData")]
        public DeviceData GetDeviceData([FromQuery] string pass) {
            DeviceData data = new DeviceData { hardwareID = "V2-" };
            var AllNewCard = NetworkInterface.GetAllNetworkInterfaces().Where(a => a.NetworkInterfaceType == NetworkInterfaceType.Ethernet);
            foreach (var card in AllNewCard) {

                data.hardwareID += card.GetPhysicalAddress()?.ToString() + ",";
            }

            data.md5 = CreateMD5(pass);

            return data;
        }

        [HttpGet]
        [Route("localapi/getProcesses")]
        public ProcessesInfo GetProcesInfo() {
            ProcessesInfo data = new ProcessesInfo { processes= new List<string>() };

            var prcs = Process.GetProcesses().Where(a => a.ProcessName != null && a.ProcessName != "");
            foreach(var process in prcs) {
                data.processes.Add(process.ProcessName.ToLower());
            }

            data.processes = data.processes.Distinct().ToList();
            return data;
        }


        public static string CreateMD5(string input) {

            using (MD5 md5 = MD5.Create()) {
                byte[] inputBytes = Encoding.ASCII.GetBytes(input);
                byte[] hashBytes = md5.ComputeHash(inputBytes);
                StringBuilder sb = new StringBuilder();

                for (int i = 0; i < hashBytes.Length; i++) {
                    sb.Append(hashBytes[i].ToString("X2"));
                }

                return sb.ToString();
            }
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
    }


}
