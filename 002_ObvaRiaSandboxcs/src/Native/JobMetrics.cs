/*
 * Eight ulong fields kept in declaration order, holding peak memory, CPU, user and kernel time,
 * and I/O counts.
 */
using System.Runtime.InteropServices;

namespace ObvaRia.Sandboxcs.Native;

[StructLayout(LayoutKind.Sequential)]
public struct JobMetrics
{
    public ulong PeakMemoryBytes;
    public ulong CpuTimeMs;
    public ulong UserTimeMs;
    public ulong KernelTimeMs;
    public ulong ReadOpCount;
    public ulong WriteOpCount;
    public ulong ReadBytes;
    public ulong WriteBytes;
}
