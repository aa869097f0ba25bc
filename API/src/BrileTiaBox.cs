using System;

namespace API
{
    /// <summary>
    /// Box commands that API.UDS needs: reply status and CAN receive filters.
    /// A reply is CC 33 cmd err len(LE16) crc(LE16) payload.
    /// </summary>
    public class BrileTiaBox
    {
        public enum ErrorCode : byte
        {
            OK = 0,
            NOK = 1,
            NoResponse = 2,
        }

        public enum CAN_CHANNEL : byte
        {
            CAN1 = 1,
            CAN2 = 2,
        }

        public static ErrorCode CheckError(byte[] reply)
        {
            if (reply == null || reply.Length < 8)
                return ErrorCode.NoResponse;
            return reply[3] == 0 ? ErrorCode.OK : ErrorCode.NOK;
        }

        public static ErrorCode Activate_Filter(CAN_CHANNEL channel, byte slot, uint id)
        {
            byte[] data = { slot, (byte)id, (byte)(id >> 8), (byte)(id >> 16), (byte)(id >> 24) };
            return CheckError(N.C.SendAndReciveCommand(channel == CAN_CHANNEL.CAN1 ? (ushort)0x0C : (ushort)0x0D, data));
        }

        public static ErrorCode Activate_Filter(CAN_CHANNEL channel, byte slot, ushort id) => Activate_Filter(channel, slot, (uint)id);
    }
}
