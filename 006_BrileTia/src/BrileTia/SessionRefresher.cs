using System;
using System.Threading.Tasks;
using API;
using BrileTia;

namespace BrileTia
{
    public class SessionRefresher
    {
        private ApiService api;
        private Client client;
        public bool Work { get; set; } = true;


        public SessionRefresher(ApiService _api)
        {
            api = _api;
            client = api.getClient();
        }

        public void Start()
        {
            // Runs on a pool thread, so Start returns at once and failures in the loop are not
            // seen by the caller.
            Task.Run(async () =>
            {
                // Work is read only at the top of each pass, so clearing it stops the loop after
                // the current sleep of up to five minutes.
                while (Work)
                {
                    Console.WriteLine("Refreshing session on server");
                    Session ses = client.ApiSessionAsync(api.sessionID).Result;
                    // 300000 ms is five minutes between refreshes.
                    System.Threading.Thread.Sleep(300000);
                }
            });        
        }
    }
}
