/*
 * Fetches data through the Client taken from ApiService and writes the results into a shared
 * SterownikiContainer, then calls CallRefresh on ApiService. Each public method first calls
 * RefreshActivity and ends with CallRefresh. LadujTypy raises the container's Load flag while its
 * request runs. CzyscSterownik makes no request and only resets the container's lists.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using API;

namespace BrileTia.Services
{
    // Service for programming type, versions, file types etc.
    public class SterownikiService
    {
        private readonly ApiService _api;
        private readonly Client _client;
        private readonly SterownikiContainer _sterownikiContainer;

        public SterownikiService(ApiService api, SterownikiContainer sterownikiContainer)
        {
            _api = api;
            _sterownikiContainer = sterownikiContainer;
            // The client is fetched once here and reused by every call, while each request passes
            // _api.sessionID as read at call time.
            _client = api.getClient();
        }

        public async Task LadujTokeny()
        {
            _api.RefreshActivity();
            var plik = await _client.ApiPlikiSearchAsync(_api.sessionID, new FolderRequest
            {
                Path = "NoPATH"
            });

            // The whole Tokeny list from the response replaces the one in tokenInfo.
            _sterownikiContainer.tokenInfo.tokeny = plik.Tokeny;
            _sterownikiContainer.Load = false;
            
            _api.CallRefresh();
        }

        public async Task LadujTypy()
        {
            _api.RefreshActivity();
            // The first CallRefresh runs before the await, so views can show the loading state and
            // an empty Typ while the types are fetched.
            _sterownikiContainer.Load = true;
            _sterownikiContainer.Typ = new TypSterownika();
            _api.CallRefresh();
      
            _sterownikiContainer.Typ = new TypSterownika();
            _sterownikiContainer.TypyFull = await _client.ApiSterownikitypyfullAsync(_api.sessionID);
            // If the request throws, Load stays true and the second refresh never runs.
            _sterownikiContainer.Load = false;
            _api.CallRefresh();
            Console.WriteLine($"Wczytano typy sterowników: {_sterownikiContainer.TypyFull.Count}");
        }


        public void CzyscSterownik()
        {
            _api.RefreshActivity();
            // A new list replaces the old one rather than clearing it, then ten placeholder rows
            // with value ----- are added in a fixed display order.
            _sterownikiContainer.DaneSterownika = new List<DaneSterownika>();
            _sterownikiContainer.DaneSterownika.Add(new DaneSterownika
            {
                Name = "File lenght",
                Value = "-----"
            });
            _sterownikiContainer.DaneSterownika.Add(new DaneSterownika
            {
                Name = "Version",
                Value = "-----"
            });
            _sterownikiContainer.DaneSterownika.Add(new DaneSterownika
            {
                Name = "Manufacturer",
                Value = "-----"
            });
            _sterownikiContainer.DaneSterownika.Add(new DaneSterownika
            {
                Name = "Manufactur Date",
                Value = "-----"
            });
            _sterownikiContainer.DaneSterownika.Add(new DaneSterownika
            {
                Name = "VIN",
                Value = "-----"
            });
            _sterownikiContainer.DaneSterownika.Add(new DaneSterownika
            {
                Name = "Mileage",
                Value = "-----"
            });
            _sterownikiContainer.DaneSterownika.Add(new DaneSterownika
            {
                Name = "Motorhours",
                Value = "-----"
            });
            _sterownikiContainer.DaneSterownika.Add(new DaneSterownika
            {
                Name = "Saved History",
                Value = "-----"
            });
            _sterownikiContainer.DaneSterownika.Add(new DaneSterownika
            {
                Name = "Pin Code",
                Value = "-----"
            });
            _sterownikiContainer.DaneSterownika.Add(new DaneSterownika
            {
                Name = "Checksum",
                Value = "-----"
            });
            // Requested files are reset to an empty list too, before the final refresh.
            _sterownikiContainer.requestedFiles = new List<RequestedFile>();
            _api.CallRefresh();
        }
    }
}
