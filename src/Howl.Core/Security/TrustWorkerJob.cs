/*
 * Wraps a Windows job object that carries the kill-on-close limit, so the processes attached to it
 * end when its handle is closed. Create builds the job and sets its extended limits, Attach adds a
 * process, and Dispose closes the handle, which is what triggers the kill. The structs mirror the
 * native layout the limit call expects; only their limit flags are set.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Howl.Core;

/// <summary>A Windows job object around the Authenticode worker: closing it kills whatever the worker left running.</summary>
public sealed class TrustWorkerJob : IDisposable
{
    private readonly SafeJobHandle _job;

    private TrustWorkerJob(SafeJobHandle job) => _job = job;

    public static TrustWorkerJob Create()
    {
        // Job objects are a Windows API, so other platforms fail at once.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        var job = CreateJobObject(IntPtr.Zero, null);
        var limits = new ExtendedLimitInformation { LimitFlags = KillOnJobClose };
        // An invalid handle and a refused limit both dispose the job, so a job without
        // kill-on-close is not handed out.
        if (job.IsInvalid || !SetInformationJobObject(job, ExtendedLimitInformationClass, ref limits, (uint)Marshal.SizeOf<ExtendedLimitInformation>()))
        {
            job.Dispose();
            throw new InvalidOperationException("Howl: job object unavailable.");
        }
        return new TrustWorkerJob(job);
    }

    public void Attach(Process process)
    {
        // A process that cannot be assigned throws, so the caller never runs a worker it believes
        // is contained.
        if (!AssignProcessToJobObject(_job, process.Handle)) throw new InvalidOperationException("Howl: worker not contained.");
    }

    public void Dispose() => _job.Dispose();

    private const uint KillOnJobClose = 0x2000;
    private const int ExtendedLimitInformationClass = 9;

    private sealed class SafeJobHandle() : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid(true)
    {
        /// <summary>
        /// Closing the job handle here is what kills the attached processes.
        /// </summary>
        protected override bool ReleaseHandle() => CloseHandle(handle);
    }

    [StructLayout(LayoutKind.Sequential)] private struct BasicLimitInformation
    {
        public long PerProcessUserTimeLimit, PerJobUserTimeLimit; public uint LimitFlags;
        public UIntPtr MinimumWorkingSetSize, MaximumWorkingSetSize; public uint ActiveProcessLimit;
        public UIntPtr Affinity; public uint PriorityClass, SchedulingClass;
    }
    [StructLayout(LayoutKind.Sequential)] private struct IoCounters
    { public ulong ReadOperations, WriteOperations, OtherOperations, ReadBytes, WriteBytes, OtherBytes; }
    /// <summary>
    /// Its marshalled size is passed as the length to SetInformationJobObject, so field order and
    /// types must match the native layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct ExtendedLimitInformation
    {
        public BasicLimitInformation Basic; public IoCounters Io;
        public UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
        /// <summary>
        /// Setter only; it writes through to the nested basic limits, so Create sets the flags
        /// without building Basic itself.
        /// </summary>
        public uint LimitFlags { set => Basic.LimitFlags = value; }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeJobHandle CreateJobObject(IntPtr attributes, string? name);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetInformationJobObject(SafeJobHandle job, int infoClass, ref ExtendedLimitInformation info, uint length);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AssignProcessToJobObject(SafeJobHandle job, IntPtr process);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
