/*
 * Link-state snapshot returned by PortManager.Status and published by its status loop.
 */
using System;

namespace N
{
    public class PortInfo
    {
        public bool ConnectionStatus { get; set; } = false;
        public string PortName { get; set; } = String.Empty;

        public PortInfo() { }
    }
}
