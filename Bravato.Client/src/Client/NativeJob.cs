using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Bravato.Client {
    public static class NativeJob {
        [DllImport("kernel32", CharSet = CharSet.Unicode)] private static extern nint CreateJobObject(nint security, string name);
        [DllImport("kernel32")] private static extern bool SetInformationJobObject(nint job, int kind, nint info, uint size);
        [DllImport("kernel32")] private static extern bool AssignProcessToJobObject(nint job, nint process);
        [DllImport("kernel32")] private static extern bool CloseHandle(nint handle);

        public static nint ForCurrentProcess() {
            nint job = CreateJobObject(IntPtr.Zero, null);
            if (job == IntPtr.Zero) return job;
            // The 144-byte buffer and offset 16 follow the 64-bit extended-limit layout; Run
            // checks for a 64-bit process before calling.
            nint info = Marshal.AllocHGlobal(144);
            try {
                for (int i = 0; i < 144; i++) Marshal.WriteByte(info, i, 0);
                // JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE.
                Marshal.WriteInt32(info, 16, 0x00002000);
                // On failure zero is returned and the process runs outside a job. On success the
                // handle is never closed, so the job ends with the process.
                if (!SetInformationJobObject(job, 9, info, 144) || !AssignProcessToJobObject(job, Process.GetCurrentProcess().Handle)) { CloseHandle(job); return IntPtr.Zero; }
                return job;
            } finally { Marshal.FreeHGlobal(info); }
        }
    }
}
