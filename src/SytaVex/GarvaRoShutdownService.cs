/*
 * Stops running GarvaRo instances for the current user by escalating from a pipe message, to
 * closing the main window, to killing the process, and never acts on a process it cannot verify.
 * ShutdownAsync first builds the set of allowed executable paths from files that exist near the
 * app. It then finds candidates by process name and keeps only the PIDs that pass
 * TryValidateProcess. Each later stage works only on the PIDs still running after the previous
 * timed wait, and reopens and revalidates every one before acting. The native helpers read a
 * process token's user SID for the ownership check and walk a Toolhelp snapshot to find this
 * process's parent, which, like this process and PIDs 0 and 1, is always refused.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Ralmenix.Shared;

namespace SytaVex;

/// <summary>
/// IsSuccess is true only when no validated GarvaRo is left running and no PID was refused.
/// WasForced is true when at least one Kill was issued. ShutdownRequested only reports whether the
/// pipe send succeeded.
/// </summary>
internal sealed record GarvaRoShutdownResult(bool IsSuccess, bool ShutdownRequested, bool WasForced, string Message);

/// <summary>
/// Closes GarvaRo in three stages: a pipe request, then CloseMainWindow, then Kill. Every stage acts
/// only on PIDs found and checked at the start.
/// </summary>
internal sealed class GarvaRoShutdownService(InterAppNamedPipeService pipe)
{
    private const string GarvaRoExecutableFileName = "GarvaRo.exe";
    /// <summary>
    /// Worst case, the three waits add up to about seven seconds, plus the time spent revalidating
    /// between stages.
    /// </summary>
    private static readonly TimeSpan PipeShutdownWait = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan WindowCloseWait = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan ForcedExitWait = TimeSpan.FromSeconds(2);
    /// <summary>
    /// This is the TOKEN_QUERY access right, which is enough to read the token's user SID and
    /// nothing more.
    /// </summary>
    private const uint TokenQuery = 0x0008;
    /// <summary>
    /// This is TH32CS_SNAPPROCESS, so the snapshot lists every process on the system.
    /// </summary>
    private const uint ToolhelpSnapshotProcess = 0x00000002;
    private static readonly IntPtr InvalidHandleValue = new(-1);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(
        IntPtr tokenHandle,
        TokenInformationClass tokenInformationClass,
        IntPtr tokenInformation,
        int tokenInformationLength,
        out int returnLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Process32First(IntPtr snapshot, ref ProcessEntry32 entry);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Process32Next(IntPtr snapshot, ref ProcessEntry32 entry);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    private enum TokenInformationClass
    {
        /// <summary>
        /// The value must match TOKEN_INFORMATION_CLASS, where TokenUser is 1.
        /// </summary>
        TokenUser = 1,
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SidAndAttributes
    {
        public IntPtr Sid;
        public uint Attributes;
    }

    /// <summary>
    /// This mirrors TOKEN_USER. Its Sid pointer points into the same buffer that
    /// GetTokenInformation filled, so it is only valid while that buffer is alive.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TokenUser
    {
        public SidAndAttributes User;
    }

    /// <summary>
    /// With CharSet.Unicode this matches PROCESSENTRY32W. The 260-character name field is MAX_PATH,
    /// and Size must be set to the struct size before Process32First accepts it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry32
    {
        public uint Size;
        public uint UsageCount;
        public uint ProcessId;
        public IntPtr DefaultHeapId;
        public uint ModuleId;
        public uint ThreadCount;
        public uint ParentProcessId;
        public int BasePriority;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string ExecutableFileName;
    }

    public async Task<GarvaRoShutdownResult> ShutdownAsync(CancellationToken cancellationToken)
    {
        var expectedPaths = ResolveExpectedExecutablePaths();
        var discovery = DiscoverProcesses(expectedPaths);

        // When no candidate passes validation, the pipe is never used. Zero rejected means nothing
        // was running, which counts as success. Any rejected candidate means something named
        // GarvaRo is running but unverified, which is reported as failure.
        if (discovery.ProcessIds.Count == 0)
        {
            return discovery.RejectedCount == 0
                ? new GarvaRoShutdownResult(true, false, false, "실행 중인 ZWorks가 없습니다.")
                : new GarvaRoShutdownResult(false, false, false, "실행 중인 GarvaRo 후보의 실행 파일 경로 또는 소유자를 확인할 수 없어 종료하지 않았습니다.");
        }

        var shutdownRequested = await pipe.TrySendAsync(
            RalmenixAppIds.GarvaRo,
            InterAppMessageTypes.AppShutdownRequest,
            InterAppShutdownRequestPayload.Create(RalmenixAppIds.SytaVex),
            cancellationToken);

        // The wait runs even when the send failed, because a running instance may still exit by
        // itself.
        var remainingPids = await WaitForRemainingProcessesAsync(discovery.ProcessIds, PipeShutdownWait, cancellationToken);
        if (remainingPids.Count == 0)
        {
            return new GarvaRoShutdownResult(true, shutdownRequested, false, "GarvaRo 정상 종료를 완료했습니다.");
        }

        // 남은 ProcessId만 경로 검증을 통과한 경우에 한해 CloseMainWindow()를 시도한다.
        foreach (var pid in remainingPids.ToArray())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!TryOpenValidatedProcess(pid, expectedPaths, out var process, out _))
            {
                continue;
            }

            using (process)
            {
                // CloseMainWindow only posts a close request and returns false when there is no
                // main window. Its result is ignored because the next wait decides what is left.
                process.CloseMainWindow();
            }
        }

        remainingPids = await WaitForRemainingProcessesAsync(remainingPids, WindowCloseWait, cancellationToken);

        int forcedCount = 0;
        int rejectedCount = 0;

        // Kill() 직전에 PID/MainModule/GarvaRo.exe/소유자/세션을 다시 검증한다.
        // 이미 종료된 PID이거나 경로·소유자 검증에 실패한 PID는 절대 종료하지 않는다.
        foreach (var pid in remainingPids.ToArray())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!TryOpenValidatedProcess(pid, expectedPaths, out var process, out _))
            {
                rejectedCount++;
                continue;
            }

            using (process)
            {
                process.Refresh();
                if (!TryValidateProcess(process, expectedPaths, out _))
                {
                    rejectedCount++;
                    continue;
                }

                // Passing false kills only this process, not its child processes.
                process.Kill(false);
                forcedCount++;
            }
        }

        var finalRemaining = await WaitForRemainingProcessesAsync(remainingPids, ForcedExitWait, cancellationToken);
        if (finalRemaining.Count > 0)
        {
            return new GarvaRoShutdownResult(false, shutdownRequested, forcedCount > 0, "일부 GarvaRo 프로세스의 신원을 다시 확인할 수 없어 종료하지 않았습니다.");
        }

        if (rejectedCount > 0)
        {
            return new GarvaRoShutdownResult(false, shutdownRequested, forcedCount > 0, "일부 GarvaRo 프로세스의 신원을 다시 확인할 수 없어 종료하지 않았습니다.");
        }

        return new GarvaRoShutdownResult(
            true,
            shutdownRequested,
            forcedCount > 0,
            forcedCount > 0 ? "응답하지 않는 GarvaRo 프로세스를 확인 후 강제 종료했습니다." : "GarvaRo 종료를 완료했습니다.");
    }

    private sealed record GarvaRoProcessDiscovery(IReadOnlyList<int> ProcessIds, int RejectedCount);

    /// <summary>
    /// GetProcessesByName takes the name without ".exe", so "GarvaRo" is used here. Every returned
    /// Process is disposed whether it is accepted or not. Distinct keeps the PID list free of
    /// repeats.
    /// </summary>
    private static GarvaRoProcessDiscovery DiscoverProcesses(HashSet<string> expectedPaths)
    {
        var accepted = new List<int>();
        int rejected = 0;
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(GarvaRoExecutableFileName)))
        {
            using (process)
            {
                if (TryValidateProcess(process, expectedPaths, out _))
                {
                    accepted.Add(process.Id);
                }
                else
                {
                    rejected++;
                }
            }
        }

        return new GarvaRoProcessDiscovery(accepted.Distinct().ToArray(), rejected);
    }

    /// <summary>
    /// On true, the caller owns the returned Process and must dispose it. On false, process is null
    /// and nothing needs disposing.
    /// </summary>
    private static bool TryOpenValidatedProcess(
        int processId,
        HashSet<string> expectedPaths,
        out Process process,
        out string reason)
    {
        process = null!;
        reason = string.Empty;

        // The same PID guard runs here before any handle is opened, so refused PIDs are never even
        // opened. GetParentProcessId returns -1 on failure, and -1 can never equal a PID above 1.
        if (processId <= 1 || processId == Environment.ProcessId || processId == GetParentProcessId(Environment.ProcessId))
        {
            reason = $"안전하지 않은 PID이므로 종료를 거부합니다: {processId}";
            return false;
        }

        try
        {
            // GetProcessById throws ArgumentException when no process has this PID, which is
            // treated as already exited.
            process = Process.GetProcessById(processId);
            if (TryValidateProcess(process, expectedPaths, out reason))
            {
                return true;
            }

            process.Dispose();
            process = null!;
            return false;
        }
        catch (ArgumentException)
        {
            reason = "프로세스가 이미 종료되었습니다.";
            return false;
        }
        catch (InvalidOperationException invalid)
        {
            reason = invalid.Message;
            return false;
        }
    }

    /// <summary>
    /// The checks run in order: PID guard, still running, same session, allowed absolute path,
    /// GarvaRo.exe file name, then owner SID. The first failure returns false with its reason.
    /// Access errors from MainModule or Handle surface as Win32Exception or
    /// InvalidOperationException and are caught below as a rejection.
    /// </summary>
    private static bool TryValidateProcess(Process process, HashSet<string> expectedPaths, out string reason)
    {
        reason = string.Empty;
        var pid = process.Id;
        if (pid <= 1 || pid == Environment.ProcessId || pid == GetParentProcessId(Environment.ProcessId))
        {
            reason = $"안전하지 않은 PID이므로 종료를 거부합니다: {pid}";
            return false;
        }

        try
        {
            // Refresh discards cached process information so HasExited and later reads reflect the
            // current state.
            process.Refresh();
            if (process.HasExited)
            {
                reason = "프로세스가 이미 종료되었습니다.";
                return false;
            }

            using var current = Process.GetCurrentProcess();
            if (process.SessionId != current.SessionId)
            {
                reason = "현재 사용자 세션의 프로세스가 아닙니다.";
                return false;
            }

            var actualPath = process.MainModule?.FileName;
            // The path is normalized the same way as the allowed set, so case and trailing
            // separators cannot cause a mismatch.
            if (string.IsNullOrWhiteSpace(actualPath) || !expectedPaths.Contains(NormalizePath(actualPath)))
            {
                reason = "실행 파일 절대경로가 허용된 GarvaRo 경로와 일치하지 않습니다.";
                return false;
            }

            if (!string.Equals(Path.GetFileName(actualPath), GarvaRoExecutableFileName, StringComparison.OrdinalIgnoreCase))
            {
                reason = "실행 파일명이 GarvaRo.exe와 일치하지 않습니다.";
                return false;
            }

            if (!IsOwnedByCurrentUser(process))
            {
                reason = "현재 사용자가 소유한 프로세스가 아닙니다.";
                return false;
            }

            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            reason = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Only files that exist at call time are added. If none exist, the set is empty and every
    /// candidate is rejected.
    /// </summary>
    private static HashSet<string> ResolveExpectedExecutablePaths()
    {
        var expectedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddExpectedPath(expectedPaths, Path.Combine(AppContext.BaseDirectory, GarvaRoExecutableFileName));

        // The walk starts at the base directory itself and stops at the first ancestor named
        // WindowsApp. For example, from C:\src\WindowsApp\SytaVex\bin\ it stops at
        // C:\src\WindowsApp and tries three layouts below it.
        for (var current = new DirectoryInfo(AppContext.BaseDirectory); current is not null; current = current.Parent)
        {
            if (string.Equals(current.Name, "WindowsApp", StringComparison.OrdinalIgnoreCase))
            {
                AddExpectedPath(expectedPaths, Path.Combine(current.FullName, "GarvaRo", "Build", "Test", GarvaRoExecutableFileName));
                AddExpectedPath(expectedPaths, Path.Combine(current.FullName, "Build", "Test", "GarvaRo", GarvaRoExecutableFileName));
                AddExpectedPath(expectedPaths, Path.Combine(current.FullName, "Build", "Test", GarvaRoExecutableFileName));
                break;
            }
        }

        return expectedPaths;
    }

    private static void AddExpectedPath(HashSet<string> expectedPaths, string candidatePath)
    {
        var fullPath = Path.GetFullPath(candidatePath);
        if (File.Exists(fullPath))
        {
            expectedPaths.Add(NormalizePath(fullPath));
        }
    }

    /// <summary>
    /// The list is polled every 100 ms until it is empty or the deadline passes, then checked once
    /// more. With a zero timeout, only that final check runs. The result is the subset of
    /// processIds still running.
    /// </summary>
    private static async Task<IReadOnlyList<int>> WaitForRemainingProcessesAsync(
        IReadOnlyList<int> processIds,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var deadline = DateTimeOffset.UtcNow.Add(timeout);
        while (DateTimeOffset.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var remaining = processIds.Where(IsProcessRunning).ToArray();
            if (remaining.Length == 0)
            {
                return remaining;
            }

            await Task.Delay(100, cancellationToken);
        }

        return processIds.Where(IsProcessRunning).ToArray();
    }

    /// <summary>
    /// A PID that is missing or cannot be queried counts as not running.
    /// </summary>
    private static bool IsProcessRunning(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    private static bool IsOwnedByCurrentUser(Process process)
    {
        if (!OpenProcessToken(process.Handle, TokenQuery, out var tokenHandle))
        {
            return false;
        }

        try
        {
            // The first call passes no buffer; it is expected to fail and only reports the byte
            // size needed. Its return value is ignored for that reason.
            GetTokenInformation(tokenHandle, TokenInformationClass.TokenUser, IntPtr.Zero, 0, out var length);
            if (length <= 0)
            {
                return false;
            }

            var buffer = Marshal.AllocHGlobal(length);
            try
            {
                if (!GetTokenInformation(tokenHandle, TokenInformationClass.TokenUser, buffer, length, out _))
                {
                    return false;
                }

                var tokenUser = Marshal.PtrToStructure<TokenUser>(buffer);
                // The SecurityIdentifier is built here, before FreeHGlobal, because
                // tokenUser.User.Sid points into buffer.
                var processSid = new SecurityIdentifier(tokenUser.User.Sid);
                using var current = WindowsIdentity.GetCurrent();
                return current.User is not null && processSid.Equals(current.User);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        finally
        {
            CloseHandle(tokenHandle);
        }
    }

    /// <summary>
    /// The snapshot is scanned until the entry for processId is found, and its ParentProcessId is
    /// returned. -1 is returned when the snapshot or the scan fails.
    /// </summary>
    private static int GetParentProcessId(int processId)
    {
        var snapshot = CreateToolhelp32Snapshot(ToolhelpSnapshotProcess, 0);
        if (snapshot == InvalidHandleValue)
        {
            return -1;
        }

        try
        {
            var entry = new ProcessEntry32 { Size = (uint)Marshal.SizeOf<ProcessEntry32>() };
            if (!Process32First(snapshot, ref entry))
            {
                return -1;
            }

            do
            {
                if (entry.ProcessId == processId)
                {
                    return (int)entry.ParentProcessId;
                }
            }
            while (Process32Next(snapshot, ref entry));

            return -1;
        }
        finally
        {
            CloseHandle(snapshot);
        }
    }

    /// <summary>
    /// Comparison key. For example, "c:\apps\GarvaRo.exe\" becomes "C:\APPS\GARVARO.EXE".
    /// </summary>
    private static string NormalizePath(string path)
    {
        return Path.GetFullPath(path)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .ToUpperInvariant();
    }
}
