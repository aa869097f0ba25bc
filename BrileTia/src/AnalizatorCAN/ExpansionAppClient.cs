/*
 * Reads and writes EEPROM over the device's UDS1 request channel. Each request is a command byte
 * followed by a 16-bit address, sent high byte first.
 */
namespace AnalizatorCAN
{
    public class ExpansionAppClient
    {
        private readonly DeviceService _device;

        public ExpansionAppClient(DeviceService device)
        {
            _device = device;
        }

        public async Task<byte[]> ReadEepromPart(uint addr)
        {
            // For example, addr 0x0120 goes out as 0x01, 0x20. Address bits above 16 are dropped
            // by the byte casts.
            var r = await _device.UDS1Request(new byte[] { (byte)ExpansionCommand.EEPROMREAD_CMD, (byte)(addr >> 8), (byte)(addr & 0xFF) }, 1000);
            if (r.Error != DeviceService.ProtocolError.Ok)
                throw new Exception($"EEPROM read error: {r.Error}");
            // The first two payload bytes are skipped and the rest is returned as data. A payload
            // shorter than two bytes makes the size negative and throws.
            var result = new byte[r.Payload.Length - 2];

            Array.Copy(r.Payload, 2, result, 0, result.Length);

            return result;
        }

        public async Task WriteEepromPart(uint addr, byte[] data)
        {
            // The request is the command, address high, address low, then the data bytes as given.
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
