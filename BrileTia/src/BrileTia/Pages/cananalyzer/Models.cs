/*
 * Defines the frame and per-identifier row models plus channel settings. Frames and rows both pack
 * the identifier in the low 29 bits of RawId and the flag bits above it.
 */
using System;

namespace BrileTia.Pages.cananalyzer;

public class CanFrame
{
    public uint RawId { get; set; }
    /// <summary>
    /// The mask keeps the low 29 bits, the width of an extended identifier.
    /// </summary>
    public uint Id => RawId & 0x1FFFFFFF;
    public byte Dlc { get; set; }
    /// <summary>
    /// 64 bytes holds the largest CAN FD payload; Dlc says how many are valid.
    /// </summary>
    public byte[] Data { get; set; } = new byte[64];
    public DateTime Timestamp { get; set; }

    // bits 29–31
    public CANFlags Flags => (CANFlags)(RawId & 0xFFFFFFFF_E0000000);
    public bool IsExtended => Flags.HasFlag(CANFlags.Extended);
    public bool IsCanFd    => Flags.HasFlag(CANFlags.CanFd);

    public bool IsRx { get; set; }
}

public class CanRow
{
    public uint RawId { get; set; }
    public uint Id => RawId & 0x1FFFFFFF;
    public byte Dlc { get; set; }
    public byte[] Data { get; set; } = new byte[64];
    /// <summary>
    /// Indexed in parallel with Data: ByteChanged marks that a byte changed and ByteChangeTime
    /// records when.
    /// </summary>
    public DateTime[] ByteChangeTime { get; set; } = new DateTime[64];
    public bool[] ByteChanged { get; set; } = new bool[64];

    // bits 29–31
    public CANFlags Flags => (CANFlags)(RawId & 0xFFFFFFFF_E0000000);
    public bool IsExtended => Flags.HasFlag(CANFlags.Extended);
    public bool IsCanFd    => Flags.HasFlag(CANFlags.CanFd);


    /// <summary>
    /// Stays null until a second frame for the identifier arrives.
    /// </summary>
    public double? PeriodMs { get; set; }
    public DateTime? PreviousUpdate { get; set; }
    public int Count { get; set; }
    public DateTime LastUpdate { get; set; }
    public string Ascii { get; set; }

    public bool DirectionRx { get; set; }
}

public class CanChannelConfig
{
    public int Baudrate { get; set; } = 500000;
    public bool CanListenOnly { get; set; } = false;
    public bool CanFdMode { get; set; } = false;
    public string Alias { get; set; } = "CAN Channel";
    public bool Enabled { get; set; } = true;
}
