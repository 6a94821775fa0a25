/*
 * Checks whether the temporary, target and cache locations have enough free disk space for an
 * installation, and stops installed helper processes that still hold files open. The space check
 * resolves each path to its volume, adds up the bytes each volume must take, and writes a short
 * report when one falls short. Stopping helpers first asks the Restart Manager which processes use
 * each helper file. It then confirms each match by start time and image path, keeps the handles
 * open, waits, and terminates only the helpers that are still running.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace MelreNor.Installer {
    /// <summary>
    /// Both entry points, Run and StopOwnedHelpers, turn every failure into an exit-style integer
    /// and pass the exception to an optional callback instead of throwing.
    /// </summary>
    internal static class InstallerPreflight {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool GetVolumePathName(string file, StringBuilder path, int length);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool GetVolumeNameForVolumeMountPoint(string mount, StringBuilder name, int length);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool GetDiskFreeSpaceEx(string directory, out ulong available, out ulong total, out ulong free);

        /// <summary>
        /// Resolves a path that may not exist yet, such as a target folder, to the volume that will
        /// hold it, along with that volume's free space for the caller.
        /// </summary>
        private static Volume ReadVolume(string path) {
            string existing = Path.GetFullPath(path);
            // Walks up to the nearest existing ancestor, because the volume calls need a real
            // directory; if no ancestor exists, for example on an unknown drive, it throws.
            while (!Directory.Exists(existing)) {
                existing = Path.GetDirectoryName(existing);
                if (existing == null) throw new DirectoryNotFoundException(path);
            }
            StringBuilder mount = new StringBuilder(32768);
            if (!GetVolumePathName(existing, mount, mount.Capacity))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            StringBuilder name = new StringBuilder(32768);
            // Uses the volume's unique name as the key when it can be read, so two different mount
            // paths that reach the same volume are counted once; otherwise it falls back to the
            // mount path.
            string key = GetVolumeNameForVolumeMountPoint(mount.ToString(), name, name.Capacity) ? name.ToString() : mount.ToString();
            ulong available, total, free;
            if (!GetDiskFreeSpaceEx(existing, out available, out total, out free))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // Required is left at zero here; Cost fills it in.
            return new Volume { Key = key, Path = mount.ToString(), Available = available };
        }

        /// <summary>
        /// Sums the bytes each distinct volume needs. The temporary folder holds both the archive
        /// and its unpacked copy, the target holds the unpacked files, and the cache holds the
        /// archive. For example, with archive 100 and unpacked 300 all on one volume, Required is
        /// 400 + 300 + 100 = 800. On three separate volumes the figures are 400, 300 and 100.
        /// </summary>
        internal static List<Volume> Cost(string temporary, string target,
            string cache, ulong archive, ulong unpacked, Func<string, Volume> read) {
            // Keys compare without regard to case, so mount paths that differ only in letter case
            // merge into one entry.
            var volumes = new Dictionary<string, Volume>(StringComparer.OrdinalIgnoreCase);
            Action<string, ulong> add = (path, size) => {
                Volume volume = read(path);
                Volume probe;
                if (!volumes.TryGetValue(volume.Key, out probe)) {
                    volumes.Add(volume.Key, probe = volume);
                }
                // When the same volume is read more than once, the smallest free-space figure seen
                // is kept, so the check stays conservative.
                probe.Available = Math.Min(probe.Available, volume.Available);
                // Checked arithmetic turns an overflowing total into an exception, which Run
                // reports as a failure rather than letting it wrap to a small number.
                probe.Required = checked(probe.Required + size);
            };
            add(temporary, checked(archive + unpacked));
            add(target, unpacked);
            add(cache, archive);
            return new List<Volume>(volumes.Values);
        }

        /// <summary>
        /// Expects exactly seven arguments: the archive file at index 1, the temporary, target and
        /// cache paths at indexes 2 to 4, the unpacked size at 5, and the report file at 6. It
        /// returns 0 when every volume fits, 112 at the first short volume, and 1 on any exception.
        /// </summary>
        internal static int Run(string[] args, Action<string, Exception> reportError = null) {
            try {
                if (args.Length != 7) throw new ArgumentException("Invalid space-check arguments");
                // The unpacked size arrives in KiB and is converted to bytes with an overflow
                // check; the archive size is read from the file's actual length.
                ulong unpacked = checked(ulong.Parse(args[5], CultureInfo.InvariantCulture)
                    * 1024UL);
                ulong archive = checked((ulong)new FileInfo(args[1]).Length);
                foreach (Volume volume in Cost(args[2],
                    args[3], args[4], archive, unpacked, ReadVolume)) {
                    // Stops at the first volume found short, in the dictionary's enumeration
                    // order, so at most one volume is reported.
                    if (volume.Available < volume.Required) {
                        try {
                            // The UTF-16 report holds the mount path on one line, then the free
                            // space rounded down and the required space rounded up in MiB. For
                            // example, 1.5 MiB free and 2.000001 MiB required read as "1 / 3 MiB",
                            // which never understates the shortfall.
                            File.WriteAllText(args[6], volume.Path + "\r\n"
                                + Math.Floor(volume.Available / 1048576.0).ToString()
                                + " / " + Math.Ceiling(volume.Required / 1048576.0)
                                .ToString() + " MiB", Encoding.Unicode);
                        } catch (Exception reportFailure) {
                            // A failure to write the report is reported but does not change the
                            // result; 112 is still returned.
                            Report(reportError, "write-space-report", reportFailure);
                        }
                        return 112;
                    }
                }
                return 0;
            } catch (Exception error) {
                Report(reportError, "check-space", error);
                return 1;
            }
        }

        /// <summary>
        /// Exceptions thrown by the callback are swallowed so that reporting can never change the
        /// exit code.
        /// </summary>
        private static void Report(Action<string, Exception> report, string operation, Exception error) {
            try {
                if (report != null) report(operation, error);
            } catch {}
        }

        /// <summary>
        /// Key identifies the volume, Path is its mount path used in the report, and Available and
        /// Required are both in bytes.
        /// </summary>
        internal sealed class Volume {
            internal string Key;
            internal string Path;
            internal ulong Available;
            internal ulong Required;
        }
    }

    /// <summary>
    /// Owns the Windows Restart Manager boundary for asking which processes
    /// hold installed files.
    /// </summary>
    internal static class InstallerFileUsers {
        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        static extern int RmStartSession(out uint session, int flags,
            System.Text.StringBuilder key);
        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        static extern int RmRegisterResources(uint session, uint files, string[] names,
            uint applications, IntPtr processes, uint services, IntPtr serviceNames);
        [DllImport("rstrtmgr.dll")]
        static extern int RmGetList(uint session, out uint needed, ref uint count,
            [In, Out] ProcessInfo[] processes, out uint rebootReasons);
        [DllImport("rstrtmgr.dll")]
        static extern int RmEndSession(uint session);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(uint access, bool inherit, uint processId);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetProcessTimes(IntPtr process, out System.Runtime.InteropServices.ComTypes.FILETIME created,
            out System.Runtime.InteropServices.ComTypes.FILETIME exited, out System.Runtime.InteropServices.ComTypes.FILETIME kernel,
            out System.Runtime.InteropServices.ComTypes.FILETIME user);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool QueryFullProcessImageName(IntPtr process, int flags,
            System.Text.StringBuilder path, ref int length);
        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool TerminateProcess(IntPtr process, uint exitCode);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

        /// <summary>
        /// Terminates only processes whose current image and start time still
        /// match exact Flux helper paths inside this installation.
        /// </summary>
        internal static int StopOwnedHelpers(string installation, string productName,
            Action<Exception> reportError = null) {
            // Handles stay open from verification until the end so that the verified process IDs
            // cannot be reused by other processes in the meantime. The finally block closes every
            // handle collected, even after a later error.
            var handles = new List<IntPtr>();
            try {
                string root = Path.GetFullPath(installation);
                // Returns success without doing anything when the product executable is absent,
                // meaning nothing is installed at this root.
                if (!File.Exists(Path.Combine(root, productName + ".exe"))) return 0;
                var processIds = new HashSet<uint>();
                foreach (string suffix in new[] { @"resources\flux-runtime\node.exe",
                    @"resources\flux-runtime\node_modules\@melrenor\flux-win32-x64\bin\flux-crash-monitor.exe" }) {
                    string expected = Path.GetFullPath(Path.Combine(root, suffix));
                    if (!File.Exists(expected)) continue;
                    // Only processes reported as using the helper file are considered, and each
                    // must also run that exact file; the set makes sure a process ID listed twice
                    // is handled only once.
                    foreach (Owner owner in Query(new[] { expected }).processes) {
                        if (!string.Equals(owner.executablePath, expected, StringComparison.OrdinalIgnoreCase)
                            || !processIds.Add(owner.processId)) continue;
                        IntPtr process = OpenProcess(0x100000 | 0x1000 | 1, false, owner.processId);
                        if (process == IntPtr.Zero) {
                            int error = Marshal.GetLastWin32Error();
                            if (error != 87) throw new Win32Exception(error); // Missing processes cannot hold files.
                            continue;
                        }
                        try {
                            // A process that exited after the query is skipped. The start-time
                            // comparison below rejects a process ID that was reused since the
                            // query.
                            if (HasExited(process)) continue;
                            System.Runtime.InteropServices.ComTypes.FILETIME created, exited, kernelTime, userTime;
                            if (!GetProcessTimes(process, out created, out exited, out kernelTime, out userTime))
                                throw new Win32Exception(Marshal.GetLastWin32Error());
                            if (FileTime(created) != owner.processStartFileTime) continue;
                            var path = new System.Text.StringBuilder(32768);
                            int length = path.Capacity;
                            if (!QueryFullProcessImageName(process, 0, path, ref length))
                                throw new Win32Exception(Marshal.GetLastWin32Error());
                            // The image path is checked again through the open handle, because the
                            // path stored on the owner was read with an earlier, separate handle.
                            if (!string.Equals(Path.GetFullPath(path.ToString()), expected, StringComparison.OrdinalIgnoreCase))
                                continue;
                            // Clearing the local handle passes ownership to the list, so the
                            // finally block below does not close it.
                            handles.Add(process);
                            process = IntPtr.Zero;
                        } finally {
                            if (process != IntPtr.Zero) CloseHandle(process);
                        }
                    }
                }
                // Gives the helpers up to two seconds to exit on their own before any are
                // terminated; the result is not checked here, because still-running helpers are
                // terminated next.
                WaitForHelpers(handles, 2000);
                foreach (IntPtr handle in handles) {
                    // A terminate call that fails is accepted if the process exited anyway; the
                    // saved error is thrown only when the process is still alive.
                    if (HasExited(handle) || TerminateProcess(handle, 1)) continue;
                    int error = Marshal.GetLastWin32Error();
                    if (!HasExited(handle)) throw new Win32Exception(error);
                }
                // After termination, any helper still alive after a further 500 ms turns into a
                // failure result.
                if (!WaitForHelpers(handles, 500))
                    throw new TimeoutException("Installed Flux helpers did not exit");
                return 0;
            } catch (Exception error) {
                try { if (reportError != null) reportError(error); } catch {}
                return 1;
            } finally {
                foreach (IntPtr handle in handles) CloseHandle(handle);
            }
        }

        /// <summary>
        /// Polls without waiting: a zero result means the process handle is signaled, meaning it
        /// has exited, and a failed wait becomes an exception.
        /// </summary>
        private static bool HasExited(IntPtr handle) {
            uint wait = WaitForSingleObject(handle, 0);
            if (wait == uint.MaxValue) throw new Win32Exception(Marshal.GetLastWin32Error());
            return wait == 0;
        }

        /// <summary>
        /// Polls every 25 ms until all handles have exited or the elapsed time reaches the timeout.
        /// An empty list returns true at once.
        /// </summary>
        private static bool WaitForHelpers(List<IntPtr> handles, int timeoutMs) {
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (true) {
                if (handles.TrueForAll(HasExited)) return true;
                if (stopwatch.ElapsedMilliseconds >= timeoutMs) return false;
                Thread.Sleep(25);
            }
        }

        /// <summary>
        /// Joins the two 32-bit halves into one 64-bit tick count so it can be compared with the
        /// Restart Manager's start times.
        /// </summary>
        private static long FileTime(System.Runtime.InteropServices.ComTypes.FILETIME value) {
            // Casting the low half to uint stops sign extension; a low word of -1 adds 0xFFFFFFFF
            // instead of setting every high bit.
            return ((long)value.dwHighDateTime) << 32 | (uint)value.dwLowDateTime;
        }

        /// <summary>
        /// Fills in the owner's executable path and name. Failures are recorded on owner.error
        /// instead of being thrown, so one process that cannot be inspected does not stop Query
        /// from listing the others.
        /// </summary>
        private static void ReadProcessIdentity(Owner owner) {
            IntPtr process = IntPtr.Zero;
            try {
                process = OpenProcess(0x1000, false, owner.processId);
                if (process == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
                System.Runtime.InteropServices.ComTypes.FILETIME created, exited, kernel, user;
                if (!GetProcessTimes(process, out created, out exited, out kernel, out user))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                // Matching the start time shows this process ID still belongs to the process the
                // Restart Manager reported.
                if (FileTime(created) != owner.processStartFileTime)
                    throw new InvalidOperationException("File-user PID was reused before process identity inspection");
                var path = new System.Text.StringBuilder(32768);
                int length = path.Capacity;
                if (!QueryFullProcessImageName(process, 0, path, ref length))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                owner.executablePath = path.ToString();
                owner.processName = Path.GetFileName(owner.executablePath);
            } catch (Exception error) {
                // For Win32 failures the native error code is kept in place of the managed
                // HResult.
                owner.error = new { stage = "inspect_file_user_process_identity", type = error.GetType().FullName,
                    hresult = error is Win32Exception ? ((Win32Exception)error).NativeErrorCode : error.HResult,
                    message = error.Message, diagnostic = error.ToString() };
            } finally {
                if (process != IntPtr.Zero) CloseHandle(process);
            }
        }

        /// <summary>
        /// Lists the processes using the given files through a Restart Manager session that is
        /// always ended in the finally block.
        /// </summary>
        internal static Result Query(string[] files) {
            uint session;
            int status = RmStartSession(out session, 0, new System.Text.StringBuilder(33));
            if (status != 0) throw new Win32Exception(status);
            try {
                status = RmRegisterResources(session, (uint)files.Length, files, 0,
                    IntPtr.Zero, 0, IntPtr.Zero);
                if (status != 0) throw new Win32Exception(status);
                // The first call passes a null buffer with a count of zero, so the native side
                // reports the size it needs through needed.
                uint needed, count = 0, reasons;
                ProcessInfo[] buffer = null;
                // Up to three sizing attempts are made, because the number of processes can grow
                // between calls; if every attempt asks for more room, the last status is thrown.
                for (int attempt = 0; attempt < 3; attempt++) {
                    status = RmGetList(session, out needed, ref count, buffer, out reasons);
                    if (status == 0) {
                        List<Owner> processes = new List<Owner>();
                        for (int index = 0; index < count; index++) {
                            ProcessInfo process = buffer[index];
                            Owner owner = new Owner {
                                processId = process.Process.ProcessId,
                                processStartFileTime = FileTime(process.Process.StartTime),
                                applicationType = process.ApplicationType,
                                restartable = process.Restartable,
                                appName = process.AppName,
                                serviceName = process.ServiceName
                            };
                            ReadProcessIdentity(owner);
                            processes.Add(owner);
                        }
                        return new Result { files = files, processes = processes, rebootReasons = reasons };
                    }
                    // Status 234 is the only non-zero status that leads to a retry with a buffer
                    // sized to needed; any other status throws.
                    if (status != 234) throw new Win32Exception(status);
                    // Caps the buffer at 1024 entries, so a huge result fails instead of
                    // allocating without limit.
                    if (needed > 1024) throw new InvalidOperationException("Restart Manager result exceeds 1024 processes");
                    buffer = new ProcessInfo[needed];
                    count = needed;
                }
                throw new Win32Exception(status);
            } finally {
                RmEndSession(session);
            }
        }

        /// <summary>
        /// Bundles the queried files, one Owner per process listed, and the reboot-reason flags
        /// returned by the list call.
        /// </summary>
        internal sealed class Result {
            public string[] files { get; set; }
            public List<Owner> processes { get; set; }
            public uint rebootReasons { get; set; }
        }
        /// <summary>
        /// Combines the fields reported by the Restart Manager with the image path and name read
        /// later; error is set only when reading those failed.
        /// </summary>
        internal sealed class Owner {
            public uint processId { get; set; }
            public long processStartFileTime { get; set; }
            public int applicationType { get; set; }
            public bool restartable { get; set; }
            public string appName { get; set; }
            public string serviceName { get; set; }
            public string processName { get; set; }
            public string executablePath { get; set; }
            public object error { get; set; }
        }

        /// <summary>
        /// The field order, the fixed string lengths and the Bool marshaling must match the native
        /// record that the list call writes into each array element.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct ProcessInfo {
            internal UniqueProcess Process;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] internal string AppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] internal string ServiceName;
            internal int ApplicationType;
            internal uint AppStatus;
            internal uint SessionId;
            [MarshalAs(UnmanagedType.Bool)] internal bool Restartable;
        }
        /// <summary>
        /// The process ID together with its start time identifies one process instance; this pair
        /// is what the start-time checks compare against.
        /// </summary>
        struct UniqueProcess {
            internal uint ProcessId;
            internal System.Runtime.InteropServices.ComTypes.FILETIME StartTime;
        }
    }
}
