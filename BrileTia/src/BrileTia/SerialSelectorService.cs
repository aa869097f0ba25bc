/*
 * Holds shared selection state (a protocol, named byte libraries, the chosen menu item and the
 * chosen car) as settable properties with empty or null defaults.
 */
using API;
using System.Collections.Generic;

namespace BrileTia
{
    public class SerialSelectorService
    {
        public string Protocol { get; set; } = string.Empty;
        public Dictionary<string, byte[]> Libraries { get; set; } = new Dictionary<string, byte[]>();
        public MenuList? SelectedItem { get; set; }
        public ICar? SelectedCar { get; set; }


        public SerialSelectorService()
        {
        }

    }
}
