/*
 * Configures CAN channel 1 for the expansion board, sends it single-byte commands over UDS1 and
 * reads back its version text. InitializeAsync prepares the channel the other requests travel
 * over: it tears down the channel, switches the outputs off, sets 500 kbit/s, installs receive
 * filter 0 and the UDS1 identifier pair, and then turns the relay on. DetectMode builds on
 * GetVersion and classifies the board by the prefix of the returned text.
 */
using System.Text;

namespace AnalizatorCAN
{
    public class ExpansionBoardClient
    {
        private readonly DeviceService _device;

        public ExpansionBoardClient(DeviceService device)
        {
            _device = device;
        }

        // =========================================================
        // INIT (specyficzna konfiguracja)
        // =========================================================
        public async Task InitializeAsync()
        {
            // The channel and outputs are reset before the new bitrate, filter and identifiers are
            // applied.
            await _device.DeconfigCAN1();
            await _device.SetGPIO((uint)GPIO.ALLOFF);

            await _device.SetConfigCAN1(500_000);

            // Filter 0 uses the same identifier that UDS1Config receives as its second argument.
            await _device.Activate_Filter(0, 0x80F00044, false);
            await _device.UDS1Config(0x80F00043, 0x80F00044);

            await _device.SetGPIO((uint)GPIO.RELAY);
            await Task.Delay(100);
        }

        // =========================================================
        // GET VERSION
        // =========================================================
        public async Task<string> GetVersion()
        {
            var r = await _device.UDS1Request(new[] { (byte)ExpansionCommand.VERSION_BOOT, (byte)0x00 }, 500);

            string text = string.Empty;

            // An error code or an empty reply leaves the text empty, and DetectMode then
            // classifies it as Application.
            if (r.Length > 0 && r.Error == DeviceService.ProtocolError.Ok)
            {
                // The first payload byte is skipped and trailing NULs are trimmed. For example,
                // one leading byte followed by "Boot" and two NULs yields "Boot".
                text = System.Text.Encoding.ASCII
                    .GetString(r.Payload, 1, r.Payload.Length - 1)
                    .TrimEnd('\0');
            }

            return text;
        }

        // =========================================================
        // COMMANDS
        // =========================================================
        public async Task SendCommand(ExpansionCommand cmd)
        {
            // The reply and its error code are discarded, so a failed command is not reported to
            // the caller.
            await _device.UDS1Request(new[] { (byte)cmd, (byte)0x00 }, 500);
        }

        // =========================================================
        // DETECT MODE
        // =========================================================
        public async Task<(ExpansionMode Mode, string Version)> DetectMode()
        {
            try
            {
                var version = await GetVersion();

                // Text beginning with "ExBoard" or "Boot" (case-insensitive) means bootloader. Any
                // other text, including an empty string, means application.
                if (version.StartsWith("ExBoard", StringComparison.OrdinalIgnoreCase) ||
                    version.StartsWith("Boot", StringComparison.OrdinalIgnoreCase))
                {
                    return (ExpansionMode.Bootloader, version);
                }

                return (ExpansionMode.Application, version);
            }
            catch
            {
                // Only an exception thrown while fetching the version produces Unknown with an
                // empty version.
                return (ExpansionMode.Unknown, "");
            }
        }
    }
}
