/*
 * Flag bits in the top two positions of a uint, combinable with |.
 */
using System;

namespace BrileTia.Pages.cananalyzer
{
    [Flags]
    public enum CANFlags : uint
    {
        None = 0,
        Extended = 1u << 30,   // 0x40000000
        CanFd        = 1u << 31,
    }
}
