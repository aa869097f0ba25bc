/*
 * Wraps one SerialPort at 115200 baud behind a lazily created singleton. The first Instance() call
 * also starts a background loop that reports Status through ChangeStatus every 2 seconds. OpenPort
 * closes any earlier port and must come before sending. Received lines reach MyLine when the
 * DataReceived handler is attached. The SendAndRecive methods write a command and read lines
 * synchronously until one that is not tester-present traffic arrives, returning "" on timeout or
 * when the port is not open.
 */
using System.IO.Ports;

namespace BrileTia
{
    public class PortManager
    {
        static PortManager instance;
        private SerialPort port;

        /// <summary>
        /// Called on SerialPort's event thread. Exceptions it throws are caught and logged.
        /// </summary>
        public Action<string>? MyLine;
        /// <summary>
        /// Called every 2 seconds whether or not anything changed.
        /// </summary>
        public Action<PortInfo>? ChangeStatus;
        static readonly object sync = new object();
        public static PortManager Instance()
        {
            lock (sync)
            {
                if (instance == null)
                {
                    instance = new PortManager();
                    // This loop never ends. A handler exception is logged and the loop keeps
                    // polling.
                    Task.Run(() => {
                        while (true)
                        {
                            PortInfo pi = instance.Status();
                            try
                            {
                                instance.ChangeStatus?.Invoke(pi);
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine(ex.Message);
                            }
                            System.Threading.Thread.Sleep(2000);
                        }
                    });

                }
                return instance;
            }
        }

        public List<string> GetPorts()
        {
            return SerialPort.GetPortNames().ToList();
        }

        public string OpenPort(string portName, bool withReceive)
        {
            ClosePort();
            try
            {
                Console.WriteLine("Opening port " + portName);
                port = new SerialPort(portName);
                // Other settings keep SerialPort defaults (8 data bits, no parity, one stop bit).
                port.BaudRate = 115200;

                if (withReceive)
                {
                    port.DataReceived += DataReceived;
                }
                port.Open();
                Console.WriteLine("Port is open now");
                // Callers tell success from failure by comparing with "OK"; on failure the
                // exception message is returned instead.
                return "OK";
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return (ex.Message);
            }
        }

        public void ReceivingStart()
        {
            // Requires OpenPort to have run, since port is null before that. Calling it twice
            // subscribes twice, so each line would be read twice.
            port.DataReceived += DataReceived;
        }
        public void ReceivingStop()
        {
            port.DataReceived -= DataReceived;
        }

        private void DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            Console.WriteLine("Data received");
            // Blocks until a newline or ReadTimeout. Once a SendAndRecive method has run, that
            // timeout is 2000 ms here too.
            string line = port.ReadLine();
            Console.WriteLine(line);
            try
            {
                MyLine?.Invoke(line);
            }
            catch (Exception err)
            {
                Console.WriteLine(err.Message);
            }
        }

        /// <summary>
        /// Keeps the port object after closing, so Status still reports its name, with
        /// ConnectionStatus false.
        /// </summary>
        public void ClosePort()
        {
            try
            {
                if (port == null)
                {
                    return;
                }
                if (port.IsOpen)
                {
                    port.Close();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Gives "Unknown"/false before any OpenPort, the port name with its IsOpen state
        /// afterwards, and "Error: " plus the message if reading the port throws.
        /// </summary>
        public PortInfo Status()
        {
            try
            {
                if (port == null)
                {
                    PortInfo myInfo = new PortInfo();
                    myInfo.PortName = "Unknown";
                    myInfo.ConnectionStatus = false;
                    return myInfo;

                }
                else
                {
                    PortInfo myInfo = new PortInfo();
                    myInfo.PortName = port.PortName;
                    myInfo.ConnectionStatus = false;
                    if (port.IsOpen)
                    {
                        myInfo.ConnectionStatus = true;
                    }

                    return myInfo;
                }
            }
            catch (Exception ee)
            {
                PortInfo myInfo = new PortInfo();
                myInfo.PortName = "Error: " + ee.Message;
                myInfo.ConnectionStatus = false;
                return myInfo;
            }
        }


        /// <summary>
        /// Does nothing when no port exists or it is closed, with no report to the caller.
        /// </summary>
        public void SendCommand(string command)
        {
            if (port == null)
            {
                return;
            }
            if (port.IsOpen)
            {
                Console.WriteLine("Sending command " + command);
                port.WriteLine(command);
            }
        }


        public string SendAndReciveCommand(string command)
        {
            if (port == null)
            {
                return "";
            }
            if (port.IsOpen)
            {
                Console.WriteLine("Sending command " + command);
                port.WriteLine(command);
                string ret = "";
                // prevent of reading tester present; no answer within 2 s gives "", as a closed port does
                port.ReadTimeout = 2000;
                // Limits the whole wait, not just each read. Example: if tester-present lines keep
                // arriving every second, each ReadLine succeeds but the loop still gives up after
                // 2 seconds.
                var deadline = DateTime.Now.AddMilliseconds(port.ReadTimeout);
                try
                {
                    do
                    {
                        if (DateTime.Now > deadline)
                            throw new TimeoutException("No answer to " + command);
                        ret = port.ReadLine();
                    } while (ret.Contains("UDS=TESTER_PRESENT"));
                }
                catch (TimeoutException ex)
                {
                    Console.WriteLine(ex.Message);
                    return "";
                }

                Console.WriteLine("Received: " + ret);
                return ret;
            }
            return "";
        }


        /// <summary>
        /// Like SendAndReciveCommand, but also skips lines containing igonredString. Example: with
        /// "BUSY" ignored, the lines "BUSY", "UDS=TESTER_PRESENT", "OK" return "OK".
        /// </summary>
        public string SendAndReciveCommandWileNotContain(string command, string igonredString)
        {
            if (port == null)
            {
                return "";
            }
            if (port.IsOpen)
            {
                Console.WriteLine("Sending command " + command);
                port.WriteLine(command);
                string ret = "";
                // prevent of reading tester present; no answer within 2 s gives "", as a closed port does
                port.ReadTimeout = 2000;
                var deadline = DateTime.Now.AddMilliseconds(port.ReadTimeout);
                try
                {
                    do
                    {
                        if (DateTime.Now > deadline)
                            throw new TimeoutException("No answer to " + command);
                        ret = port.ReadLine();
                    } while (ret.Contains("UDS=TESTER_PRESENT") || ret.Contains(igonredString));
                }
                catch (TimeoutException ex)
                {
                    Console.WriteLine(ex.Message);
                    return "";
                }

                Console.WriteLine("Received: " + ret);
                return ret;
            }
            return "";
        }

        public class PortInfo
        {
            public string PortName { get; set; }
            public bool ConnectionStatus { get; set; }
        }
    }
}
