/*
 * Exposes each device command as an async method over DeviceClient.SendAsync. Each method packs
 * its arguments into the payload, sends it under the command byte from ProtocolCommand and, in
 * most methods, throws if the reply carries a different command byte. Because the client completes
 * a request with any Response-class frame, that check is what catches a reply meant for another
 * command. Multi-byte integers go little-endian, except in SetGPIO, which sends its value
 * big-endian. Configuration and receive-mode commands wait 100 ms for a reply; the rest use the
 * client's default.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AnalizatorCAN
{
  public class DeviceService
  {
    private readonly DeviceClient _client;

    public DeviceService(DeviceClient client)
    {
      _client = client;
    }

    public async Task<string> GetVersion()
    {
      var resp = await _client.SendAsync((byte)ProtocolCommand.Version, Array.Empty<byte>());
      // The reply command is not checked here; the payload is read as ASCII and trailing NUL
      // padding is dropped.
      return System.Text.Encoding.ASCII.GetString(resp.Payload).TrimEnd('\0');
    }

    public async Task<byte[]> GetSerialNumber()
    {
      var resp = await _client.SendAsync((byte)ProtocolCommand.ReadSerial, Array.Empty<byte>());
      if (resp.Command != (byte)ProtocolCommand.ReadSerial)
      {
        throw new Exception("Invalid response");
      }

      return resp.Payload;
    }

    public async Task DeconfigCAN1()
    {
      var resp = await _client.SendAsync((byte)ProtocolCommand.CAN1Deconfig, Array.Empty<byte>());
      if (resp.Command != (byte)ProtocolCommand.CAN1Deconfig)
      {
        throw new Exception("Invalid response");
      }
    }

    public async Task SetConfigCAN1(int options)
    {
      // Example: options 0x00010203 is sent as 03 02 01 00.
      var payload = new byte[]
      {
        (byte)(options & 0xFF),
        (byte)((options >> 8) & 0xFF),
        (byte)((options >> 16) & 0xFF),
        (byte)((options >> 24) & 0xFF)
      };
      var resp = await _client.SendAsync((byte)ProtocolCommand.CAN1Config, payload, 100);
      if (resp.Command != (byte)ProtocolCommand.CAN1Config)
      {
        throw new Exception("Invalid response");
      }
    }

    public async Task SendCAN1Frame(uint id, byte[] data)
    {
      if (data.Length > 8 && (id & 0x80000000) == 0x00)
        throw new ArgumentException("CAN data max 8 bytes");

      // The payload is the 4-byte little-endian ID followed by the data bytes, with no length
      // byte, unlike SendCAN1Frames.
      var payload = new byte[4 + data.Length];

      payload[0] = (byte)(id & 0xFF);
      payload[1] = (byte)((id >> 8) & 0xFF);
      payload[2] = (byte)((id >> 16) & 0xFF);
      payload[3] = (byte)((id >> 24) & 0xFF);

      Array.Copy(data, 0, payload, 4, data.Length);

      var resp = await _client.SendAsync((byte)ProtocolCommand.SendFrameCAN1, payload);
      if (resp.Command != (byte)ProtocolCommand.SendFrameCAN1)
      {
        throw new Exception("Invalid response");
      }
    }

    public async Task SendCAN1Frame(FrameCAN frame)
    {
      await SendCAN1Frame(frame.Id, frame.Data);
    }

    /// <summary>
    /// Packs all frames into one SendFramesCAN1 request using the same record layout that
    /// DeviceClient parses from FIFO replies: a length byte, the ID, then the data.
    /// </summary>
    public async Task SendCAN1Frames(List<FrameCAN> frames)
    {
      var payload = new List<byte>();

      // Build payload: length + ID + data per frame
      foreach (var frame in frames)
      {
        // Example: ID 0x123 with two data bytes gives len 6 and the record 06 23 01 00 00 followed
        // by the two bytes; the data length is not checked in this method.
        byte len = (byte)(4 + frame.Data.Length);

        payload.Add(len);

        // ID little-endian
        payload.Add((byte)(frame.Id & 0xFF));
        payload.Add((byte)((frame.Id >> 8) & 0xFF));
        payload.Add((byte)((frame.Id >> 16) & 0xFF));
        payload.Add((byte)((frame.Id >> 24) & 0xFF));

        payload.AddRange(frame.Data);
      }

      var resp = await _client.SendAsync((byte)ProtocolCommand.SendFramesCAN1, payload.ToArray());

      if (resp.Command != (byte)ProtocolCommand.SendFramesCAN1)
      {
        throw new Exception("Invalid response");
      }
    }

    public async Task SetConfigCAN2(int options)
    {
      var payload = new byte[]
      {
        (byte)(options & 0xFF),
        (byte)((options >> 8) & 0xFF),
        (byte)((options >> 16) & 0xFF),
        (byte)((options >> 24) & 0xFF)
      };
      var resp = await _client.SendAsync((byte)ProtocolCommand.CAN2Config, payload, 100);
      if (resp.Command != (byte)ProtocolCommand.CAN2Config)
      {
        throw new Exception("Invalid response");
      }
    }

    public async Task SendCAN2Frame(uint id, byte[] data)
    {
      // Here the 8-byte limit applies whatever the ID's top bit is.
      if (data.Length > 8)
        throw new ArgumentException("CAN data max 8 bytes");

      var payload = new byte[4 + data.Length];

      payload[0] = (byte)(id & 0xFF);
      payload[1] = (byte)((id >> 8) & 0xFF);
      payload[2] = (byte)((id >> 16) & 0xFF);
      payload[3] = (byte)((id >> 24) & 0xFF);

      Array.Copy(data, 0, payload, 4, data.Length);

      var resp = await _client.SendAsync((byte)ProtocolCommand.SendFrameCAN2, payload);
      if (resp.Command != (byte)ProtocolCommand.SendFrameCAN2)
      {
        throw new Exception("Invalid response");
      }
    }

    public async Task SendCAN2Frame(FrameCAN frame)
    {
      await SendCAN2Frame(frame.Id, frame.Data);
    }

    public async Task DeconfigCAN2()
    {
      var resp = await _client.SendAsync((byte)ProtocolCommand.CAN2Deconfig, Array.Empty<byte>());
      if (resp.Command != (byte)ProtocolCommand.CAN2Deconfig)
      {
        throw new Exception("Invalid response");
      }
    }

    public async Task SetGPIO(uint value)
    {
      // Most significant byte first: 0x11223344 is sent as 11 22 33 44.
      var payload = new byte[]
      {
        (byte)((value >> 24) & 0xFF),
        (byte)((value >> 16) & 0xFF),
        (byte)((value >> 8) & 0xFF),
        (byte)(value & 0xFF)
      };

      var resp = await _client.SendAsync((byte)ProtocolCommand.GpioSet, payload);
      if (resp.Command != (byte)ProtocolCommand.GpioSet)
      {
        throw new Exception("Invalid response");
      }
    }

    /// <summary>
    /// Command 0x16 with 0x01 turns polling off and with 0x00 turns it on.
    /// </summary>
    public async Task SetNoPollingMode()
    {
      var resp = await _client.SendAsync((byte)ProtocolCommand.CANRxMode, new byte[] { 0x01}, 100);
      if (resp.Command != (byte)ProtocolCommand.CANRxMode)
      {
        throw new Exception("Invalid response");
      }
    }

    public async Task SetPollingMode()
    {
      var resp = await _client.SendAsync((byte)ProtocolCommand.CANRxMode, new byte[] { 0x00}, 100);
      if (resp.Command != (byte)ProtocolCommand.CANRxMode)
      {
        throw new Exception("Invalid response");
      }
    }

    /// <summary>
    /// The FIFO reply is classed as Can, so DeviceClient raises CanReceived for each record before
    /// completing this request. Callers receive the frames through that event, not from this
    /// method.
    /// </summary>
    public async Task GetFifoCan()
    {
      var resp = await _client.SendAsync((byte)ProtocolCommand.CANGetFifo, Array.Empty<byte>());
      if (resp.Command != (byte)ProtocolCommand.CANGetFifo)
      {
        throw new Exception("Invalid response");
      }
    }

    public async Task ClearFifoCan()
    {
      var resp = await _client.SendAsync((byte)ProtocolCommand.ClearFifoCAN, Array.Empty<byte>());
      if (resp.Command != (byte)ProtocolCommand.ClearFifoCAN)
      {
        throw new Exception("Invalid response");
      }
    }

    // UDS

    public async Task UDS1Config(uint TxID, uint RxID)
    {
      // TxID then RxID, each little-endian, 8 bytes in total.
      var payload = new byte[]
      {
        (byte)(TxID & 0xFF),
        (byte)((TxID >> 8) & 0xFF),
        (byte)((TxID >> 16) & 0xFF),
        (byte)((TxID >> 24) & 0xFF),
        
        (byte)(RxID & 0xFF),
        (byte)((RxID >> 8) & 0xFF),
        (byte)((RxID >> 16) & 0xFF),
        (byte)((RxID >> 24) & 0xFF)
      };

      var resp = await _client.SendAsync((byte)ProtocolCommand.UDS1Config, payload);
      if (resp.Command != (byte)ProtocolCommand.UDS1Config)
      {
        throw new Exception("Invalid response");
      }
    }

    /// <summary>
    /// The first two payload bytes carry the timeout little-endian, so 500 becomes F4 01, and only
    /// its low 16 bits are sent. SendAsync itself still waits for its default time, whatever this
    /// value is.
    /// </summary>
    public async Task<Frame> UDS1Request(byte[] data, int timeout = 500)
    {
      var payload = new byte[2 + data.Length];
      payload[0] = (byte)(timeout & 0xFF);
      payload[1] = (byte)((timeout >> 8) & 0xFF);
      Array.Copy(data, 0, payload, 2, data.Length);

      var resp = await _client.SendAsync((byte)ProtocolCommand.SendUDS1, payload);
      if (resp.Command != (byte)ProtocolCommand.SendUDS1)
      {
        throw new Exception("Invalid response");
      }

      // The whole frame is returned so the caller can read the UDS answer from its payload.
      return resp;
    }

    // Filtering
    public async Task Activate_Filter(byte nbrFiltr, uint ID, bool can2 = false)
    {
      // The filter number byte is followed by the little-endian ID, 5 bytes in total; the reply
      // must echo the command chosen for the selected bus.
      var payload = new byte[]
      {
        nbrFiltr,
        (byte)(ID & 0xFF),
        (byte)((ID >> 8) & 0xFF),
        (byte)((ID >> 16) & 0xFF),
        (byte)((ID >> 24) & 0xFF)
      };

      var command = can2 ? ProtocolCommand.CAN2FilterActivate : ProtocolCommand.CAN1FilterActivate;
      var resp = await _client.SendAsync((byte)command, payload);
      if (resp.Command != (byte)command)
      {
        throw new Exception("Invalid response");
      }
    }

    /// <summary>
    /// Byte-sized error codes, with 0x00 meaning success.
    /// </summary>
    public enum ProtocolError : byte
    {
      Ok = 0x00,
      Generic = 0x01,
      Busy = 0x02,
      Logic = 0x03,
      Parse = 0x04,
      Timeout = 0x05,
      NotConfigured = 0x06,
      UnknownCommand = 0x07,
      OutOfRange = 0x08,
      OutOfSpace = 0x09,
      VoltageTooLow = 0x0A,
      VoltageTooHigh = 0x0B,
    }

    /// <summary>
    /// The command byte carried in every frame. DeviceClient.FrameRouter switches on these values
    /// to tell replies, FIFO data and other frames apart.
    /// </summary>
    public enum ProtocolCommand : byte
    {
      Version = 0x00,
      SendFrameCAN1 = 0x01,
      SendFrameCAN2 = 0x02,
      SendUDS1 = 0x03,
      SendUDS2 = 0x04,
      GpioSet = 0x05,
      CAN1Config = 0x06,
      CAN2Config = 0x07,
      UDS1Config = 0x08,
      UDS2Config = 0x09,
      CAN1Deconfig = 0x0A,
      CAN2Deconfig = 0x0B,
      CAN1FilterActivate = 0x0C,
      CAN2FilterActivate = 0x0D,
      CAN1FilterDeactivate = 0x0E,
      CAN2FilterDeactivate = 0x0F,
      Uart1Config = 0x10,
      Uart2Config = 0x11,
      SendUart1 = 0x12,
      SendUart2 = 0x13,
      GetUart1 = 0x14,
      GetUart2 = 0x15,
      CANRxMode = 0x16,
      CANGetFifo = 0x17,
      ClearFifoCAN = 0x18,
      SendFramesCAN1 = 0x19,
      SendFramesCAN2 = 0x1A,

      JumpApplication = 0xE0,
      JumpBoot = 0xE1,
      ReadSerial = 0xE2,
      WriteSerial = 0xE3,
      WriteApplication = 0xE4,
      Error = 0xFF,
    }
  }
}
