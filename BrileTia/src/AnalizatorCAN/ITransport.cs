/*
 * Declares GPIO bit values and the contracts for a byte transport and a frame parser;
 * BytesReceived and PushBytes share the byte[] shape, so a parser can subscribe directly.
 */
using System;
using System.Threading.Tasks;

namespace AnalizatorCAN {

    public enum GPIO : uint
    {
        ALLOFF = 0,
        K15 = 1<<10,   //1024
        K30 = 1<<11,   //2048
        RELAY = 1<<24, //16.777.216
        /// <summary>
        /// Sum of the three bits, 16780288, equal to K15 | K30 | RELAY because no bits overlap.
        /// </summary>
        ALLON = (1<<24) + (1<<11) + (1<<10),
    };

    

    public interface IFrameParser
    {
        event Action<Frame> FrameReceived;
        void PushBytes(byte[] data);
    }

    public interface ITransport
    {
        bool IsOpen { get; }
        event Action<byte[]> BytesReceived;
        event Action<byte[]> BytesSend;
        event Action<Exception> Error;
        event Action<string> Connected;
        event Action Disconnected;
        Task OpenAsync(string address);
        Task CloseAsync();
        Task WriteAsync(ReadOnlyMemory<byte> data);

        Task<string> SearchInterface();
    }
}
