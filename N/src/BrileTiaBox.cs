/*
 * Drives the device's firmware lifecycle over the PortManager link. It reads and caches the serial
 * number, polls the version string, asks an update server whether a newer image exists, and
 * flashes it. FirmwareUpdateChecker must run before FirmwareUpdate, because it fills serial and
 * firmwareInBox, which the download and the bootloader check read. FirmwareUpdate downloads the
 * image, switches the device into its bootloader if needed and streams the image in 32-byte
 * commands. It then jumps back to the application and confirms success by comparing the new
 * version string with the server's file name. All state lives in static fields shared by these
 * calls.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace N
{
    public class BrileTiaBox
    {
        /// <summary>
        /// Last version string the device returned, with trailing NUL bytes trimmed. FirmwareUpdate
        /// also tests it for the bootloader text to tell which mode the device is in.
        /// </summary>
        public static string firmwareInBox = "";
        /// <summary>
        /// File name the server reports for the latest image. A match means it equals firmwareInBox
        /// plus ".bin".
        /// </summary>
        public static string firmwareNameInServer = "";
        public static string UpdateServerUrl = "https://device-updates.example/";
        /// <summary>
        /// Raw serial bytes as the device sent them. Empty means not read yet, which makes
        /// ReadSerial ask the device again.
        /// </summary>
        public static byte[] serial = Array.Empty<byte>();
        /// <summary>
        /// Image downloaded by GetFirmaware and consumed by the write loop in FirmwareUpdate.
        /// </summary>
        private static byte[] firmware = Array.Empty<byte>();

        // Komendy zdefiniowane w protokole BrileTia
        private enum COMMAND : ushort
        {
            /// <summary>
            /// Values travel as the command field of the frame header. This class itself sends only
            /// VERSION, READ_SERIAL, JMP_BOOT, JMP_APLICATION and WRITE_APLICATION.
            /// </summary>
            VERSION = 0x0000,
            SEND_FRAME_CAN1 = 0x0001,
            SEND_FRAME_CAN2 = 0x0002,
            SEND_UDS1 = 0x0003,
            SEND_UDS2 = 0x0004,
            GPIO_SET = 0x0005,
            CAN1_CONFIG = 0x0006,
            CAN2_CONFIG = 0x0007,
            UDS1_CONFIG = 0x0008,
            UDS2_CONFIG = 0x0009,
            CAN1_DECONFIG = 0x000A,
            CAN2_DECONFIG = 0x000B,
            CAN1_FILTER_ACIVATE = 0x000C,
            CAN2_FILTER_ACIVATE = 0x000D,
            CAN1_FILTER_DEACTIVATE = 0x000E,
            CAN2_FILTER_DEACTIVATE = 0x000F,
            UART1_CONFIG = 0x0010,
            UART2_CONFIG = 0x0011,
            SEND_UART1 = 0x0012,
            SEND_UART2 = 0x0013,
            GET_UART1 = 0x0014,
            GET_UART2 = 0x0015,
            GET_CAN_RX_MODE = 0x0016,
            CAN_GET_FIFO = 0x0017,
            CLEAR_FIFO_CAN = 0x0018,
            SEND_FRAMES_CAN1 = 0x0019,
            SEND_FRAMES_CAN2 = 0x001A,
            JMP_APLICATION = 0x00E0,
            JMP_BOOT = 0x00E1,
            READ_SERIAL = 0x00E2,
            WRITE_SERIAL = 0x00E3,
            WRITE_APLICATION = 0x00E4,
            ERROR = 0x00FF
        }

        /// <summary>
        /// Pobiera numer seryjny urządzenia
        /// </summary>
        public static string ReadSerial()
        {
            // Answered from the cache once a read has produced bytes, so the device is queried
            // only until it answers.
            if (serial.Length != 0)
            {
                return BitConverter.ToString(serial).Replace("-", "");
            }

            // Wysyłka komendy z pustym payloadem (Header length = 0)
            serial = PortManager.BrileTiaBox_Protocol_Package.GetPayload(C.SendAndReciveCommand((ushort)COMMAND.READ_SERIAL, new byte[0]));

            // A failed exchange yields an empty payload, so serial stays empty and serialHex is
            // empty too; the next call then retries.
            string serialHex = BitConverter.ToString(serial).Replace("-", "");
            C.LogInfo("BrileTiaBox: Read serial number " + serialHex);
            return serialHex;
        }

        /// <summary>
        /// Pobiera wersję firmware
        /// </summary>
        public static void ReadVersion()
        {
            // Makes up to ten attempts one second apart and stops at the first non-blank version.
            // Nothing is returned: callers read firmwareInBox, which after ten failures holds
            // whatever the last attempt produced.
            for (int i = 1; i <= 10; i++)
            {
                try
                {
                    byte[] payload = PortManager.BrileTiaBox_Protocol_Package.GetPayload(C.SendAndReciveCommand((ushort)COMMAND.VERSION, new byte[0]));
                    // TrimEnd drops NUL padding, so a payload of "V1\0\0" becomes "V1".
                    firmwareInBox = System.Text.Encoding.ASCII.GetString(payload).TrimEnd('\0');

                    if (!string.IsNullOrWhiteSpace(firmwareInBox))
                    {
                        C.LogInfo($"BrileTiaBox: Read firmware version {firmwareInBox} (attempt {i})");
                        break;
                    }
                    else
                    {
                        // A blank answer, including the empty result of a failed exchange, reopens
                        // the link before the next attempt. OpenPort creates a fresh WinUsbPort
                        // and does not use the name passed in.
                        var portManager = PortManager.Instance();
                        var portName = portManager.Status().PortName;
                        portManager.OpenPort(portName, false); 
                    }
                }
                catch (Exception ex)
                {
                    C.LogInfo($"BrileTiaBox: Error while reading firmware version (attempt {i}): {ex.Message}");
                }

                // There is no pause after the tenth attempt; the failure is only logged.
                if (i < 10)
                    Thread.Sleep(1000);
                else
                    C.LogInfo($"BrileTiaBox: Failed to read firmware version after 10 attempts.");
            }
        }

        /// <summary>
        /// Sprawdza czy dostępna jest nowa wersja oprogramowania dla urządzenia
        /// </summary>
        public static bool FirmwareUpdateChecker()
        {
            // Reads the version first and the serial second, filling both fields used later by
            // GetFirmaware and FirmwareUpdate.
            ReadVersion();
            ReadSerial();
            string serialHex = BitConverter.ToString(serial).Replace("-", "");

            // If all eight serial bytes read as 0xFF, the serial counts as never written and the
            // server is not contacted.
            if (serialHex == "FFFFFFFFFFFFFFFF")
            {
                C.LogInfo("BrileTiaBox: No write serial number");
                return false;
            }

            try
            {
                // Asks the server by serial number, passed as a query parameter, with a fixed
                // user-agent and a key header. Any network or HTTP error becomes false rather than
                // an exception.
                var wc = new WebClient();
                wc.Headers.Add("user-agent", "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)");
                wc.Headers.Add("key", "YOUR_API_KEY");

                firmwareNameInServer = wc.DownloadString(UpdateServerUrl + "api/GetLatestVersion?serialNumber=" + serialHex);
            }
            catch (Exception ex)
            {
                C.LogInfo("BrileTiaBox: Unable to check the firmware version on the server: " + ex.Message);
                return false;
            }

            // Exact, case-sensitive comparison. Box "V2" against server "V2.bin" means up to date;
            // any other text, including extra whitespace in the response, asks for an update.
            if (firmwareInBox + ".bin" != firmwareNameInServer)
            {
                C.LogInfo("BrileTiaBox: A firmware update is required");
                C.LogInfo("BrileTiaBox: Firmware in box " + firmwareInBox + ".bin");
                C.LogInfo("BrileTiaBox: Firmware in server " + firmwareNameInServer);
                return true;
            }

            C.LogInfo("BrileTiaBox: Device does not require an update");
            return false;
        }

        /// <summary>
        /// Pobiera oprogramowanie dla urządzenia
        /// </summary>
        private static bool GetFirmaware()
        {
            // Uses the serial cached by ReadSerial. If it was never read, the query carries an
            // empty serial.
            string serialHex = BitConverter.ToString(serial).Replace("-", "");
            try
            {
                // Re-fetches the latest name so the final check in FirmwareUpdate compares against
                // the same server state as the image. If the second download fails,
                // firmwareNameInServer is already updated but false is returned.
                var wc = new WebClient();
                wc.Headers.Add("user-agent", "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)");
                wc.Headers.Add("key", "YOUR_API_KEY");

                // Zwykłe pobranie
                firmwareNameInServer = wc.DownloadString(UpdateServerUrl + "api/GetLatestVersion?serialNumber=" + serialHex);

                // Zwykłe pobranie binarne
                firmware = wc.DownloadData(UpdateServerUrl + "api/GetFirmwareFile?serialNumber=" + serialHex);
            }
            catch (Exception ex)
            {
                C.Log("BrileTiaBox: Firmware download failed: " + ex.Message);
                return false;
            }

            C.Log("BrileTiaBox: Read new firmware from server " + firmwareNameInServer);
            return true;
        }

        /// <summary>
        /// Sends JMP_BOOT without waiting for a reply and gives the device one second. It then
        /// reopens the link so later commands go out on a new WinUsbPort.
        /// </summary>
        private static void JmpToBoot()
        {
            var portManager = PortManager.Instance();
            var port = portManager.Status().PortName;
            C.SendCommand((ushort)COMMAND.JMP_BOOT, new byte[] { });
            Thread.Sleep(1000); 
            portManager.OpenPort(port, false); 
        }
        /// <summary>
        /// Same pattern as JmpToBoot, but with a three-second pause before the link is reopened.
        /// </summary>
        private static void JmpToAplication()
        {
            var portManager = PortManager.Instance();
            var port = portManager.Status().PortName;
            C.SendCommand((ushort)COMMAND.JMP_APLICATION, new byte[] { }); 
            Thread.Sleep(3000); 
            portManager.OpenPort(port, false);
        }

        /// <summary>
        /// Aktualizuje oprogramowanie dla urządzenia
        /// </summary>
        public static bool FirmwareUpdate()
        {
            // The image must be in memory before the device leaves its application, so a failed
            // download leaves the device untouched.
            if (!GetFirmaware())
            {
                C.Log("BrileTiaBox: Unable to download firmware from server");
                return false;
            }

            // The bootloader is recognised by its version text. If the device is still in the
            // application, it is switched and the version re-read; the update stops if the text
            // still does not appear.
            if (!firmwareInBox.Contains("BrileTia BootLoader"))
            {
                JmpToBoot();
                ReadVersion();
                if (!firmwareInBox.Contains("BrileTia BootLoader"))
                {
                    C.Log("BrileTiaBox: I can't enter the bootloader");
                    return false;
                }
            }

            // One buffer is reused for every chunk, so the tail of a short final chunk must be
            // zeroed. For example, a 70-byte image goes out as chunks at offsets 0, 32 and 64, the
            // last holding 6 image bytes and 26 zeros.
            byte[] chunk = new byte[32];
            C.LogInfo("BrileTiaBox: Write firmware");

            int lastLoggedProgress = -1;

            // Wysyłamy binarkę partiami po 32 bajty
            for (uint i = 0; i < firmware.Length; i += 32)
            {
                int bytesToCopy = (int)Math.Min(chunk.Length, firmware.Length - i);
                Array.Copy(firmware, i, chunk, 0, bytesToCopy);

                if (bytesToCopy < chunk.Length)
                {
                    for (int j = bytesToCopy; j < chunk.Length; j++)
                    {
                        chunk[j] = 0;
                    }
                }

                // The first chunk is sent without reading a reply, then comes a six-second wait
                // and a flush of the input buffer, which discards whatever the device sent
                // meanwhile. Each later chunk waits for a reply before the next is sent, and the
                // reply content is ignored.
                if (i == 0)
                {
                    C.SendCommand((ushort)COMMAND.WRITE_APLICATION, chunk); 
                    Thread.Sleep(6000); 
                    C.ClearInputBuf();
                }
                else
                {

                    C.SendAndReciveCommand((ushort)COMMAND.WRITE_APLICATION, chunk);
                }

                // Oblicz i wyślij postęp tylko gdy procent się zmienił
                int progress = (int)(((i + bytesToCopy) * 100) / firmware.Length);
                // Progress counts bytes sent so far, and a message goes out only when the integer
                // percentage changes. For a 1000-byte image the first chunk gives 32*100/1000 = 3;
                // the last, at offset 992 with 8 bytes, gives 100.
                if (progress != lastLoggedProgress)
                {
                    lastLoggedProgress = progress;
                    // The UI callback runs on a thread-pool task so the write loop does not wait
                    // for it. progress is a fresh local each iteration, so each task shows its own
                    // value, though tasks may finish out of order.
                    _ = Task.Run(() => {
                        C.ShowUpdateMessage?.Invoke("Update", $"Hardware update required\nPlease wait... {progress}%");
                    });
                }
            }

            // After the last chunk the device gets five seconds before being told to start the
            // application.
            Thread.Sleep(5000); 
            JmpToAplication();
            ReadVersion();

            // Success is judged as in FirmwareUpdateChecker: the version read from the restarted
            // device, plus ".bin", must equal the server's file name.
            if (firmwareInBox + ".bin" != firmwareNameInServer)
            {
                C.LogInfo("BrileTiaBox: Unsuccessful software update");
                C.LogInfo("BrileTiaBox: Firmware in box " + firmwareInBox + ".bin");
                C.LogInfo("BrileTiaBox: Firmware in server " + firmwareNameInServer);
                return false;
            }

            C.LogInfo("BrileTiaBox: Successful software update");
            return true;
        }
    }
}
