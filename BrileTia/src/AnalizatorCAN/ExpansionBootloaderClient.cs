/*
 * Sends bootloader-level commands over UDS1. Flash writes carry a 24-bit least-significant-first
 * address; EEPROM reads and writes carry a 16-bit high-byte-first address. Flash block writes
 * retry on error replies, EEPROM operations throw on the first error, and clear, erase and exit
 * discard the reply.
 */
namespace AnalizatorCAN
{
    public class ExpansionBootloaderClient
    {
        private readonly DeviceService _device;

        public ExpansionBootloaderClient(DeviceService device)
        {
            _device = device;
        }

        public async Task ClearFlash()
        {
            // Same command as EraseFlash below, but with a 500 ms timeout instead of 1000.
            await _device.UDS1Request(new byte[] { (byte)ExpansionCommand.FLASH_CLEAR_CMD, 0x00 }, 500);

        }

        public async Task Exit()
        {
            await _device.UDS1Request(new byte[] { (byte)ExpansionCommand.REBOOT_CMD, 0x00 }, 500);

        }


        public async Task WriteFlashPart(uint address, byte[] dataBlock)
        {

            var payload = BuildWriteFlashPayload(address, dataBlock);

            // Up to five attempts with the same payload and no delay between them; an Ok reply
            // ends the loop early.
            for (int retry = 0; retry < 5; retry++)
            {
                var r = await _device.UDS1Request(payload, 1000);

                if (r.Error == DeviceService.ProtocolError.Ok)
                    return;
            }

            // Reached after five non-Ok replies; the last error code is not included in the
            // message.
            throw new Exception("Flash write error:");



        }

        private byte[] BuildWriteFlashPayload(uint address, byte[] dataBlock)
        {
            var payload = new byte[4 + dataBlock.Length];

            payload[0] = (byte)ExpansionCommand.FLASH_WRITE_CMD;

            // Layout is command byte, three address bytes, then the block, so a 32-byte block
            // makes a 36-byte payload.
            EncodeAddress24(address, payload, 1);

            Array.Copy(dataBlock, 0, payload, 4, dataBlock.Length);

            return payload;
        }

        private void EncodeAddress24(uint address, byte[] buffer, int offset)
        {
            // Least significant byte first; for example, 0x012345 is written as 0x45, 0x23, 0x01.
            // Bits above 24 are dropped.
            buffer[offset] = (byte)(address & 0xFF);
            buffer[offset + 1] = (byte)((address >> 8) & 0xFF);
            buffer[offset + 2] = (byte)((address >> 16) & 0xFF);
        }

        public async Task EraseFlash()
        {
            await _device.UDS1Request(new byte[] { (byte)ExpansionCommand.FLASH_CLEAR_CMD, 0x00 }, 1000);
        }

        public async Task<byte[]> ReadEepromPart(uint addr)
        {
            // The address is sent high byte first; for example, 0x07E0 goes out as 0x07, 0xE0.
            var r = await _device.UDS1Request(new byte[] { (byte)ExpansionCommand.EEPROMREAD_CMD, (byte)(addr >> 8), (byte)(addr & 0xFF) }, 1000);
            if (r.Error != DeviceService.ProtocolError.Ok)
                throw new Exception($"EEPROM read error: {r.Error}");
            // Three leading bytes are skipped, one more than in the application client. The
            // manager expects 32 bytes to remain, which means a 35-byte payload.
            var result = new byte[r.Payload.Length - 3];

            Array.Copy(r.Payload, 3, result, 0, result.Length);

            return result;
        }

        public async Task WriteEepromPart(uint addr, byte[] data)
        {
            // Framed like the application client's EEPROM write: command, address high, address
            // low, data.
            var payload = new byte[3 + data.Length];

            payload[0] = (byte)ExpansionCommand.EEPROMWRITE_CMD;
            payload[1] = (byte)(addr >> 8);
            payload[2] = (byte)(addr & 0xFF);

            Array.Copy(data, 0, payload, 3, data.Length);

            var r = await _device.UDS1Request(payload, 1000);

            if (r.Error != DeviceService.ProtocolError.Ok)
                throw new Exception($"Flash write error: {r.Error}");
        }
    }
}
