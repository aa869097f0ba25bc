using System;
using System.Threading.Tasks;
using API;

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
            // Runs on a pool thread, so Start returns at once; a failed refresh is written to the
            // console and the loop goes on.
            Task.Run(async () =>
            {
                // Work is read only at the top of each pass, so clearing it stops the loop after
                // the current sleep of up to five minutes.
                while (Work)
                {
                    Console.WriteLine("Refreshing session on server");
                    try
                    {
                        Session ses = client.ApiSessionAsync(api.sessionID).Result;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Refreshing session failed: " + e.Message);
                    }
                    // 300000 ms is five minutes between refreshes.
                    System.Threading.Thread.Sleep(300000);
                }
            });        
        }
    }
}
