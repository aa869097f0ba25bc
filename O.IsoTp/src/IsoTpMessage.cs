/*
 * A whole ISO-TP payload tagged with the name of its service.
 */
namespace O.IsoTp;

public class IsoTpMessage
{
    public IsoTpMessage(string serviceName, byte[] data)
    {
        Data = data;
        ServiceName = serviceName;
    }

    public byte[] Data { get; private set; }

    public string ServiceName { get; private set; }
}
