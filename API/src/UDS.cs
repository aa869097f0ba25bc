/*
 * Drives UDS diagnostics through a device reached via N.C, which carries numbered commands and
 * their replies. EnsureConnection sends command 8 with the transmit and receive identifiers, then
 * command 6 with the baudrate, activates a CAN1 filter for the receive identifier and records the
 * connection in the static ID field. ExecuteService sends command 3 with a timeout, the service id
 * and its data, then checks the reply's status and length fields and follows ResponsePending
 * frames with N.C.Receive. Close_UDS1 and Close_UDS2 only clear ID, so the next EnsureConnection
 * configures the device again.
 */
using System;
using static API.BrileTiaBox;

namespace API
{
    public class UDS
    {
        const byte NOT_CONNECTED_ID = 255;
        /// <summary>
        /// ID holds NOT_CONNECTED_ID until EnsureConnection succeeds, then 0x1. While it differs
        /// from 255, EnsureConnection returns true at once, so a later call's baudrate and
        /// identifiers are ignored until a Close method resets it.
        /// </summary>
        private static byte ID = NOT_CONNECTED_ID;
        /// <summary>
        /// Values other than OK and NOK follow the UDS negative response codes, so ExecuteService
        /// can cast the code byte of a negative reply to this type.
        /// </summary>
        public enum ErrorCode : byte
        {
            OK = 0,
            NOK = 1,
            GeneralReject = 0x10,
            ServiceNotSupported = 0x11,
            SubFunctionNotSupported = 0x12,
            ConditionsNotCorrect = 0x22,
            RequestOutOfRange = 0x31,
            SecurityAccess = 0x33,
            ResponsePending = 0x78,
            ResponseTimeOut = 0x79,
            ServiceNotSupportedInActiveSession = 0x7F,
        }

        /// <summary>
        /// NegativeResponseSID is the first payload byte of a negative reply, compared in
        /// ExecuteService.
        /// </summary>
        public enum ServiceCode : byte
        {
            ReqVehicleInfo = 0x09,
            DiagSessionControl = 0x10,
            ResetEcu = 0x11,
            ReadDTCInformation = 0x19,
            ReadDataByID = 0x22,
            ReadMemoryByAddress = 0x23,
            SecurityAccess = 0x27,
            WriteDataById = 0x2E,
            RoutineControl = 0x31,
            RequestDownload = 0x34,
            TranserData = 0x36,
            TransferExit = 0x37,
            TesterPresent = 0x3E,
            NegativeResponseSID = 0x7F,
        }


        /// <summary>
        /// Ensures connection with requested baudrate,
        /// Automatically sets answer ID to one - 1.
        /// </summary>
        public static bool EnsureConnection(int baudrate, ushort tx, ushort rx)
        {
            //check if already connected
            if (ID != NOT_CONNECTED_ID)
                return true;

            // Both identifiers go out little-endian in four bytes each. For ushort arguments the
            // upper two bytes are always zero, e.g. tx 0x7E0 gives E0 07 00 00.
            byte[] data = new byte[] { (byte)tx, (byte)(tx >> 8), (byte)(tx >> 16), (byte)(tx >> 24),
                                       (byte)rx, (byte)(rx >> 8), (byte)(rx >> 16), (byte)(rx >> 24)};


            // Configuration must succeed before init. On any error the method returns false with
            // ID still unconnected, so a later call retries both steps.
            var result = CheckError(N.C.SendAndReciveCommand(8, data)); //Config UDS
            if (result != BrileTiaBox.ErrorCode.OK) { return false; }
            data = new byte[] { (byte)baudrate, (byte)(baudrate >> 8), (byte)(baudrate >> 16), (byte)(baudrate >> 24) };

            result = CheckError(N.C.SendAndReciveCommand(6, data)); //Init UDS
            if (result != BrileTiaBox.ErrorCode.OK) { return false; }
            // Filter slot 0x1 on CAN1 is set for the receive identifier before the connection is
            // recorded.
            Activate_Filter(CAN_CHANNEL.CAN1, 0x1, rx);
            ID = 0x1;
            return true;
        }

        /// <summary>
        /// Ensures connection with requested baudrate, 
        /// Automatically sets answer ID to one - 1.
        /// </summary>
        public static bool EnsureConnection(int baudrate, uint tx, uint rx)
        {
            //check if already connected
            if (ID != NOT_CONNECTED_ID)
                return true;

            // Same layout as the ushort overload, but here all four bytes of each identifier can
            // be nonzero, for identifiers above 0xFFFF.
            byte[] data = new byte[] { (byte)tx, (byte)(tx >> 8), (byte)(tx >> 16), (byte)(tx >> 24),
                                       (byte)rx, (byte)(rx >> 8), (byte)(rx >> 16), (byte)(rx >> 24)};


            var result = CheckError(N.C.SendAndReciveCommand(8, data)); //Config UDS
            if (result != BrileTiaBox.ErrorCode.OK) { return false; }
            data = new byte[] { (byte)baudrate, (byte)(baudrate >> 8), (byte)(baudrate >> 16), (byte)(baudrate >> 24) };

            result = CheckError(N.C.SendAndReciveCommand(6, data)); //Init UDS
            if (result != BrileTiaBox.ErrorCode.OK) { return false; }
            Activate_Filter(CAN_CHANNEL.CAN1, 0x1, rx);
            ID = 0x1;
            return true;
        }


        /// <summary>
        /// Only resets ID; no command is sent to the device, and Close_UDS2 does the same.
        /// </summary>
        public static bool Close_UDS1()
        {
            //nothing to close
            ID = NOT_CONNECTED_ID;
            return true;
        }

        public static bool Close_UDS2()
        {
            //nothing to close
            ID = NOT_CONNECTED_ID;
            return true;
        }

        /// <summary>
        /// Execute a UDS Service on this Interface
        /// </summary>
        public static ErrorCode ExecuteService(byte sid, byte[] request_data, out byte[] response_data, uint timeout_ms = 1000)
        {
            var waiting_for_pending_response = false;

            // Frame layout is two timeout bytes, low first, then the sid, then the request bytes
            // from offset 3. Only the low 16 bits of timeout_ms are sent, so the default 1000
            // gives E8 03.
            byte[] data = new byte[request_data.Length + 3];
            data[0] = (byte)(timeout_ms & 0xff);
            data[1] = (byte)(timeout_ms >> 8);
            data[2] = sid;
            Array.Copy(request_data, 0, data, 3, request_data.Length);


            response_data = N.C.SendAndReciveCommand(3, data); //(cmd) 3 UDS Request with response

            // An empty reply means no answer from the device and maps to NOK.
            if (response_data.Length == 0)
                return ErrorCode.NOK;

            // Bytes 2-3 hold a status word and bytes 4-5 the UDS payload length, read in the
            // machine's byte order. The status word's high byte flags device-level errors such as
            // 0xE5 and 0xE6.
            ushort err_check = BitConverter.ToUInt16(response_data, 2);
            ushort data_length = BitConverter.ToUInt16(response_data, 4);
            // A reply whose length is not 3 leaves the loop as OK without its service byte being
            // checked. The caller then reads that reply from response_data.
            do
            {
                //control frames
                if (err_check >> 8 == 0xE5) //response timeout
                {
                    N.C.Log("Response: UDS TimeOut");
                    return ErrorCode.ResponseTimeOut;
                }
                else if (err_check >> 8 == 0xE6)
                {
                    N.C.Log("Response: Interface not configured");
                    return ErrorCode.NOK;
                }

                //check if response is a UDS response
                if (data_length != 0x3)
                    break;

                //check for pending frame, calc UDS frame
                if (response_data[8] == (byte)ServiceCode.NegativeResponseSID && response_data[9] == sid)
                {
                    // A length of 3, with 7F and this sid at offsets 8 and 9, is a negative reply
                    // whose code byte at offset 10 chooses the case.
                    switch ((ErrorCode)response_data[10])
                    {
                        // For ResponsePending the next frame is read and the loop goes round
                        // again, until a frame that is not a negative answer to this sid (the
                        // reply) or an error return.
                        case ErrorCode.ResponsePending:
                            waiting_for_pending_response = true;
                            // The pending frame is replaced by the next received one, so
                            // response_data ends up holding the final reply.
                            response_data = N.C.Receive();
                            err_check = BitConverter.ToUInt16(response_data, 2);
                            data_length = BitConverter.ToUInt16(response_data, 4);
                            break;

                        case ErrorCode.GeneralReject:
                            // Every code other than ResponsePending returns NOK, so callers cannot
                            // tell these rejections apart by the return value.
                            return ErrorCode.NOK;

                        case ErrorCode.RequestOutOfRange:
                            return ErrorCode.NOK;

                        case ErrorCode.ServiceNotSupported:
                            return ErrorCode.NOK;

                        case ErrorCode.SubFunctionNotSupported:
                            return ErrorCode.NOK;

                        default:
                            return ErrorCode.NOK;
                    }
                }
                else
                    break;
            } while (waiting_for_pending_response);
            // Reached only through a break, with response_data holding the accepted reply frame.
            return ErrorCode.OK;
        }
    }
}
