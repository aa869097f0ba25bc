/*
 * One outgoing CAN frame: its identifier and the eight-byte data that IsoTpProtocol publishes on
 * CanTX.
 */
namespace O.IsoTp;

public class CanTransmittedMessage
{
    public uint CanId { get; private set; }
    public byte[] Data { get; private set; }

    public CanTransmittedMessage(uint canId, byte[] data)
    {
        CanId = canId;
        Data = data;
    }
}
