/*
 * Exposes HTTP GET endpoints that return a timestamped test string, a device identifier paired
 * with an uppercase hex MD5 of a query value, and the names or ids of running processes. Both
 * process endpoints read Process.GetProcesses and drop entries with an empty name. KillProcesses
 * is excluded from routing and takes the id-name records that the third endpoint returns, parsing
 * each id back to an int.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BrileTia.Controllers
{
    public class LocalsController : ControllerBase
    {

        public class DeviceData
        {
            public string hardwareID { get; set;}
            public string md5 { get; set; }
        }
        [HttpGet]
        [Route("test")]
        [Produces("text/plain")]
        public string Test()
        {
            // This is a test api. check if server is responsive
            return $"this is a test call form {DateTime.Now}";
        }

        [HttpGet]
        [Route("localapi/getDeviceData")]
        public  DeviceData? GetDeviceData([FromQuery]string pass)
        {
            
           
            var dd = new DeviceData() { hardwareID =  global::WelriFen.HardwareIdProvider.Default.GetDeviceId() };
            // The value is hashed as ASCII, so any non-ASCII character becomes '?' before hashing,
            // and a null pass makes GetBytes throw.
            dd.md5 = CreateMD5(pass);
            return dd; 
        }
        public class ProcessesInfo
        {
            public List<string> processes { get; set; }
        }
        [HttpGet]
        [Route("localapi/getProcesses")]
        public  ProcessesInfo? GetProcesInfo()
        {
            var pi = new ProcessesInfo() {  processes = new List<string>()};
            var ps = Process.GetProcesses().Where(a=>a.ProcessName!=null && a.ProcessName != "");
            foreach(var p in ps)
            {
                pi.processes.Add(p.ProcessName.ToLower());
            }
            // Lowercasing before Distinct merges names that differ only in case, so several
            // instances of one program collapse to a single entry.
            pi.processes = pi.processes.Distinct().ToList();
            return pi;
        }
        public record ProcesInfoWithId(string id, string name);
        [HttpGet]
        [Route("localapi/getProcesses-with-d")]
        public List<ProcesInfoWithId>? GetProcesInfoWithId()
        {
            var ps = Process.GetProcesses().Where(a => a.ProcessName != null && a.ProcessName != "");
            // Unlike the previous endpoint, names keep their case and repeated names stay, because
            // each entry carries its own process id.
            return (from process in ps select new ProcesInfoWithId( process.Id.ToString(), process.ProcessName)).ToList();

        }
        public static string CreateMD5(string input)
        {
            
            using (MD5 md5 = MD5.Create())
            {
                byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
                byte[] hashBytes = md5.ComputeHash(inputBytes);

                // Convert the byte array to hexadecimal string
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    // X2 gives two uppercase hex digits per byte, so the 16-byte hash yields a
                    // 32-character string.
                    sb.Append(hashBytes[i].ToString("X2"));
                }
                return sb.ToString();
            }
        }
       
        [NonAction]
        public void KillProcesses(List<ProcesInfoWithId> processes)
        {

            foreach (var process in processes)
            {

                // int.Parse throws on a non-numeric id, and GetProcessById throws if no process
                // has that id, so either case ends the loop before the remaining entries are
                // killed.
                Process p = Process.GetProcessById(int.Parse(process.id));
                p.Kill();
            }
        }
    }
}
