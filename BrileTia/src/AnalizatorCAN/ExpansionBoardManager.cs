/*
 * Flashes firmware and reads or writes the expansion board's EEPROM by combining the board, mode,
 * bootloader and application clients, and reports through events. Each bulk operation raises
 * OperationStarted, jumps to the bootloader, waits, confirms bootloader mode by version detection,
 * then transfers 32-byte blocks whose byte address is the block index times 32. OperationFinished
 * is raised from a finally block, so it fires even when a block transfer throws. A failed mode
 * check raises Error and returns without throwing. Initialize sets up the CAN channel and the UDS
 * identifiers the other requests use.
 */
namespace AnalizatorCAN
{
    /// <summary>
    /// A progress snapshot passed to ProgressChanged; in this class only WriteFlash raises it.
    /// </summary>
    public class OperationProgress
    {
        public OperationType Type { get; set; }

        public int Percent { get; set; }   // 0–100
        public uint Current { get; set; }  // np. blok 5
        public uint Total { get; set; }    // np. blok 100
        public string Message { get; set; }
    }
    public class ExpansionBoardManager
    {
        public event Action<OperationType> OperationStarted;
        public event Action<OperationType> OperationFinished;
        public event Action<OperationProgress> ProgressChanged;
        public event Action<string> Error;


        private readonly ExpansionBoardClient _board;
        private readonly ExpansionModeController _mode;
        private readonly ExpansionBootloaderClient _boot;
        private readonly ExpansionAppClient _app;

        /// <summary>
        /// Together these make ReadEeprom fetch 64 blocks of 32 bytes.
        /// </summary>
        private const uint EEPROM_SIZE = 2048;
        private const uint BLOCK_SIZE = 32;

        public ExpansionBoardManager(
            ExpansionBoardClient board,
            ExpansionModeController mode,
            ExpansionBootloaderClient boot,
            ExpansionAppClient app)
        {
            _board = board;
            _mode = mode;
            _boot = boot;
            _app = app;
        }

        // =========================================================
        // INIT
        // =========================================================
        public async Task Initialize()
        {
            await _board.InitializeAsync();
            // The version is fetched and discarded. An error reply yields an empty string rather
            // than an exception.
            await _board.GetVersion();
        }

        // =========================================================
        // GET MODE
        // =========================================================
        public async Task<(ExpansionMode Mode, string Version)> GetMode()
        {
            return await _mode.DetectMode();
        }





        // =========================================================
        // FLASH
        // =========================================================
        public async Task WriteFlash(byte[] firmware)
        {
            OperationStarted?.Invoke(OperationType.Flash);


            try
            {



                // EnterBootloader already waits 500 ms after the jump command, so the mode check
                // runs about a second after the jump.
                await _mode.EnterBootloader();
                await Task.Delay(500);

                var (mode, _) = await GetMode();
                if (mode != ExpansionMode.Bootloader)
                {
                    // A failed mode check is reported only through the Error event and a normal
                    // return, so callers must watch Error to tell it apart from success.
                    Error?.Invoke("Device not in Bootloader mode");
                    return;
                }

                // ClearFlash discards the device's reply; the 500 ms pause comes before the first
                // block write.
                await _boot.ClearFlash();
                await Task.Delay(500);


                // A trailing partial block counts as a whole one; for example 1000 bytes gives
                // 32 blocks, and the last carries 8 bytes padded with erased 0xFF.
                uint totalBlocks = (uint)((firmware.Length + BLOCK_SIZE - 1) / BLOCK_SIZE);


                // With empty firmware, totalBlocks is 0 and no block is written.
                for (uint i = 0; i < totalBlocks; i++)
                {
                    // Block i goes to byte address i*32; for example, block 5 lands at 0xA0.
                    uint address = i * BLOCK_SIZE;

                    byte[] block = new byte[BLOCK_SIZE];
                    Array.Fill(block, (byte)0xFF);
                    // Copies whatever remains, up to 32 bytes. With 1000 bytes, block 31 starts at
                    // 992 and copies 8.
                    Array.Copy(firmware, address, block, 0, Math.Min(BLOCK_SIZE, (uint)firmware.Length - address));

                    // WriteFlashPart tries up to five times and throws if all attempts fail. That
                    // skips Exit below, but OperationFinished still fires.
                    await _boot.WriteFlashPart(address, block);

                    // Percent uses integer division on completed blocks; for example, block 16 of
                    // 32 gives 50. totalBlocks is nonzero whenever the loop body runs.
                    ProgressChanged?.Invoke(new OperationProgress
                    {
                        Type = OperationType.Flash,
                        Current = i + 1,
                        Total = totalBlocks,
                        Percent = (int)(((i + 1) * 100) / totalBlocks),
                        Message = $"Flashing 0x{address:X}" 
                    });
                }

                // Exit sends the reboot command after the last block.
                await _boot.Exit();
            }
            finally
            {
                OperationFinished?.Invoke(OperationType.Flash);
            }
        }
        // =========================================================
        // READ EEPROM
        // =========================================================
        public async Task<byte[]> ReadEeprom()
        {
            OperationStarted?.Invoke(OperationType.ReadEeprom);

            byte[] result = new byte[EEPROM_SIZE];

            try
            {


                await _mode.EnterBootloader();
                await Task.Delay(500);

                var (mode, _) = await GetMode();
                if (mode != ExpansionMode.Bootloader)
                {
                    Error?.Invoke("Device not in Bootloader mode");
                    // When the mode check fails, an empty array is returned instead of a 2048-byte
                    // one.
                    return Array.Empty<byte>();
                }

                result = new byte[EEPROM_SIZE];

                // Reads blocks at 0, 0x20 and so on up to 0x7E0.
                for (uint addr = 0; addr < EEPROM_SIZE; addr += BLOCK_SIZE)
                {
                    var block = await _boot.ReadEepromPart(addr);

                    // Any block that is not exactly 32 bytes aborts the read with an exception;
                    // OperationFinished still fires from the finally block.
                    if (block.Length != BLOCK_SIZE)
                        throw new Exception($"Invalid block size at 0x{addr:X}");

                    Array.Copy(block, 0, result, addr, BLOCK_SIZE);

                }
            }
            finally
            {
                OperationFinished?.Invoke(OperationType.ReadEeprom);
            }
            return result;


        }

        // =========================================================
        // WRITE EEPROM
        // =========================================================
        public async Task WriteEeprom(byte[] eeprom)
        {
            OperationStarted?.Invoke(OperationType.WriteEeprom);

            try
            {
                await _mode.EnterBootloader();
                await Task.Delay(500);

                var (mode, _) = await GetMode();
                if (mode != ExpansionMode.Bootloader)
                {
                    Error?.Invoke("Device not in Bootloader mode");
                    return;
                }

                // A trailing partial block is written as a shorter last block, so EEPROM bytes
                // beyond the image are left as they are.
                uint totalBlocks = (uint)((eeprom.Length + BLOCK_SIZE - 1) / BLOCK_SIZE);

                for (uint i = 0; i < totalBlocks; i++)
                {
                    uint addr = i * BLOCK_SIZE;

                    // For example, 100 bytes are written as blocks of 32, 32, 32 and 4 at 0, 0x20,
                    // 0x40 and 0x60.
                    var block = new byte[Math.Min(BLOCK_SIZE, (uint)eeprom.Length - addr)];
                    Array.Copy(eeprom, addr, block, 0, block.Length);

                    // Each block write throws on the first error reply, without the retries that
                    // flash blocks get.
                    await _boot.WriteEepromPart(addr, block);
                }
            }
            finally
            {
                OperationFinished?.Invoke(OperationType.WriteEeprom);
            }

            // Exit sits outside the try, so it runs only after every block is written. The early
            // return on a failed mode check and any block exception both skip it.
            await _boot.Exit();

        }
        // =========================================================
        // INFO
        // =========================================================
        public async Task<string> GetBootVer()
        {
            // Only 100 ms is added here, so the mode check runs about 600 ms after the jump. No
            // start or finish events are raised.
            await _mode.EnterBootloader();
            await Task.Delay(100);

            var (mode, v) = await GetMode();

            if (mode != ExpansionMode.Bootloader)
            {
                Error?.Invoke("Device not in Bootloader mode");
                return string.Empty;
            }

            // Here v begins with "ExBoard" or "Boot", because that prefix is what made the mode
            // Bootloader.
            return v ?? "";
        }
        // =========================================================
        // INFO
        // =========================================================
        public async Task<string> GetAppVer()
        {

            await _mode.EnterApplication();
            await Task.Delay(100);

            var (mode, v) = await GetMode();
            if (mode != ExpansionMode.Application)
            {
                Error?.Invoke("Device not in Application mode");
                return string.Empty;
            }
            // Any other text counts as Application, including an empty string, so this can return
            // empty after a passing check.
            return v ?? "";
        }
        // =========================================================
        // ERASE
        // =========================================================
        public async Task EraseFlash()
        {

            // Goes straight to the bootloader client with no mode switch or check; the reply is
            // discarded.
            await _boot.EraseFlash();
        }

        // =========================================================
        // REBOOT
        // =========================================================
        public async Task Reboot()
        {
            // Sends the same reboot command that Exit uses, followed by the controller's 500 ms
            // wait.
            await _mode.EnterApplication();
        }
    }
}
