/*
 * Keeps one CAN channel's live state. Every pushed frame bumps the counters and is added to the
 * stream buffer only while StreamMode is Record. Each frame also updates a monitor row for its
 * identifier with count, period, changed bytes and ASCII text. A caller must call UpdateFps
 * periodically to turn the counter into a rate.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrileTia.Pages.cananalyzer;

public class ChannelContext
{
    public CanChannelConfig Config { get; set; } = new CanChannelConfig();
    public CanChannelConfig Draft { get; set; } = new CanChannelConfig();

    public List<CanFrame> StreamBuffer { get; } = new List<CanFrame>();
    public Dictionary<uint, CanRow> MonitorState { get; } = new Dictionary<uint, CanRow>();

    private int _framesSinceLastMeasure;

    public int FrameCount { get; set; }
    public double FramesPerSecond { get; set; }

    public StreamMode StreamMode { get; set; }

    public void PushFrame(CanFrame frame)
    {
        FrameCount++;
        _framesSinceLastMeasure++;

        // Stream only here
        if (StreamMode == StreamMode.Record)
            StreamBuffer.Add(frame);

        // Monitor state (order-independent)
        if (!MonitorState.TryGetValue(frame.RawId, out var row))
        {
            // Keyed by RawId including its flag bits, so frames with the same Id but different
            // flags get separate rows.
            row = new CanRow
            {
                RawId = frame.RawId,
                Dlc = 0
            };
            MonitorState[frame.RawId] = row;
        }

        UpdateRow(row, frame);
    }


    private void UpdateRow(CanRow row, CanFrame frame)
    {
        row.Count++;

        // The first frame leaves PeriodMs null because LastUpdate is still default. Frames at
        // 10.000 s and 10.020 s give 20 ms.
        if (row.LastUpdate != default)
            row.PeriodMs = (frame.Timestamp - row.LastUpdate).TotalMilliseconds;

        row.PreviousUpdate = row.LastUpdate;
        row.LastUpdate = frame.Timestamp;

        int oldLen = row.Dlc;
        // newLen is the frame's array length, not its Dlc, so every slot from the old Dlc to the
        // array end is marked changed.
        int newLen = frame.Data.Length;
        int minLen = Math.Min(oldLen, newLen);

        // DIFF
        for (int i = 0; i < minLen; i++)
        {
            bool changed = !row.Data[i].Equals(frame.Data[i]);
            if (changed)
            {
                row.ByteChanged[i] = true;
                row.ByteChangeTime[i] = frame.Timestamp;
            }
        }

        // für attached new data DLC
        for (int i = minLen; i < newLen; i++)
        {
            row.ByteChanged[i] = true;
            row.ByteChangeTime[i] = frame.Timestamp;
        }

        // Copies only Dlc bytes; slots past it keep older values.
        Buffer.BlockCopy(frame.Data, 0, row.Data, 0, frame.Dlc);

        row.Dlc = frame.Dlc;

        // ASCII
        row.Ascii = new string(
            frame.Data.Take(frame.Dlc)
                .Select(b => b >= 32 && b <= 126 ? (char)b : '\u00A0')
                .ToArray()
        ).PadRight(8);
    }


    public void ClearMonitor()
    {
        MonitorState.Clear();
        FrameCount = 0;
        FramesPerSecond = 0;
    }

    public void ClearStream()
    {
        StreamBuffer.Clear();
    }

    public void UpdateFps(double intervalSeconds)
    {
        // 250 frames over 0.5 s gives 500 per second, and the counter restarts for the next
        // interval.
        FramesPerSecond = _framesSinceLastMeasure / intervalSeconds;
        _framesSinceLastMeasure = 0;
    }
}
