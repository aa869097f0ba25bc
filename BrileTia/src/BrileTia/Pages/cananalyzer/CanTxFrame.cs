/*
 * Sends CAN frames periodically from a dedicated background thread. Each TxFrame is wrapped in a
 * TxState that holds its run flag, send count and next due timestamp. The constructor builds these
 * states and starts the thread, which keeps polling until Dispose is called. The public methods
 * toggle, add or remove states under the same lock the loop holds while it checks them. Each frame
 * that comes due is passed to OnSend, which does the actual transmission.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace BrileTia.Pages.cananalyzer
{
    public class TxFrame
    {
        public int Channel { get; set; }     // 어떤 CAN 포트에서 쏠지
        public uint Id { get; set; }     // 11bit or 29bit
        public byte Dlc { get; set; }     // 0~8
        public byte[] Data { get; set; } = new byte[64]; // 최대 64바이트 (CAN FD)
        public int PeriodMs { get; set; }     // 주기(ms)
        public string Comment { get; set; }    // 옵션
        public bool IsExtended { get; set; }     // true면 29bit
        public bool IsFD { get; set; }           // true면 CAN FD
    }

    /// <summary>
    /// Schedule entry for one frame; NextTick is a Stopwatch timestamp, and 0 means not yet
    /// scheduled.
    /// </summary>
    public class TxState
    {
        public TxFrame Frame { get; set; }
        public bool isRun;
        public int Count;     // 몇 번 나갔는지

        public long NextTick;   // 다음 전송 시각(tick)
        public bool IsPlaceholder;
    }

    public sealed class CanTxEngine : IDisposable
    {
        // 내부 상태
        private readonly List<TxState> _states;
        public IReadOnlyList<TxState> States => _states;
        /// <summary>
        /// Runs on the loop thread while _sync is held, so a slow handler delays every frame and
        /// blocks callers of SetEnabled, Add, Remove, RunAll and StopAll.
        /// </summary>
        public Action<TxFrame> OnSend;

        private readonly object _sync = new();
        private readonly CancellationTokenSource _cts = new();

        // 고해상도 타이머 보정
        private readonly double _tickMs = 1000.0 / Stopwatch.Frequency;
        private readonly long _start = Stopwatch.GetTimestamp();

        public CanTxEngine(IEnumerable<TxFrame> frames)
        {
            // 여기서 TxState / ToList / 멀티스레드까지 모두 초기화
            _states = frames
                .Select(f => new TxState { Frame = f, isRun = false, NextTick = 0 })
                .ToList();

            // Highest priority plus a busy-spin loop keeps timing tight but occupies a core; as a
            // background thread it does not keep the process alive.
            var thread = new Thread(Loop)
            {
                IsBackground = true,
                Priority = ThreadPriority.Highest
            };
            thread.Start();
        }


        public void SetEnabled(TxFrame frame, bool enabled)
        {
            lock (_sync)
            {
                // Matches by reference and throws InvalidOperationException if the frame was never
                // added. Enabling schedules the first send one full period from now, while
                // disabling keeps NextTick and Count.
                var st = _states.First(x => x.Frame == frame);
                st.isRun = enabled;

                if (enabled)
                {
                    st.NextTick = GetNowTicks() + MsToTicks(st.Frame.PeriodMs);
                }
            }
        }

        public void RunAll()
        {
            lock (_sync)
            {
                long now = GetNowTicks();
                foreach (var s in _states)
                {
                    s.isRun = true;
                    s.NextTick = now + MsToTicks(s.Frame.PeriodMs);
                }
            }
        }
        public void StopAll()
        {
            // Takes the lock like SetEnabled, so a loop pass already in progress ends first.
            lock (_sync)
            {
                foreach (var s in _states) s.isRun = false;
            }
        }

        private void Loop()
        {
            while (!_cts.IsCancellationRequested)
            {
                long now = GetNowTicks();

                lock (_sync)
                {
                    foreach (var st in _states)
                    {
                        if (!st.isRun) continue;

                        long periodTicks = MsToTicks(st.Frame.PeriodMs);

                        // NextTick가 0이면 초기화
                        if (st.NextTick == 0)
                        {
                            st.NextTick = now + periodTicks;
                        }

                        // NextTick advances by one period from its old value, not from now, so a
                        // late pass keeps the original timing grid. If the loop fell several
                        // periods behind, the frame is sent once per pass until it catches up. A
                        // PeriodMs of 0 leaves NextTick unchanged, so that frame is sent on every
                        // pass.
                        if (now >= st.NextTick)
                        {
                            st.NextTick += periodTicks;
                            st.Count++;

                            // 🔥 실제 전송
                            OnSend?.Invoke(st.Frame);
                        }
                    }
                }

                Thread.SpinWait(50);
            }
        }


        private long GetNowTicks() => Stopwatch.GetTimestamp(); //현재 시간을 가져옴
        /// <summary>
        /// _tickMs is milliseconds per tick, so with a 10 MHz Stopwatch, 10 ms / 0.0001 gives
        /// 100000 ticks; the cast truncates fractions.
        /// </summary>
        private long MsToTicks(int ms) => (long)(ms / _tickMs);

        public void Remove(TxState state)
        {
            lock (_sync)
            {
                _states.Remove(state);
            }
        }

        public void Add(TxFrame frame)
        {
            lock (_sync)
            {
                _states.Add(new TxState
                {
                    Frame = frame,
                    isRun = false,
                    NextTick = 0
                });
            }
        }

        /// <summary>
        /// Only signals the loop, which exits after finishing its current pass; the thread is not
        /// joined.
        /// </summary>
        public void Dispose() => _cts.Cancel(); //메인프로그램 종료시 Dispose
    }


}
