namespace AnalizatorCAN
{
    /// <summary>
    /// One box reply as FrameParser cuts it out: CC 33 cmd err len(LE16) crc(LE16) payload.
    /// </summary>
    public class Frame
    {
        public byte Command { get; set; }
        public DeviceService.ProtocolError Error { get; set; }
        public ushort Length { get; set; }
        public ushort Crc { get; set; }
        public byte[] Payload { get; set; }
        public byte[] Raw { get; set; }
    }
}
