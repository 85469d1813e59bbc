using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using ObvaRia.Sandboxcs.Models;
using ObvaRia.Sandboxcs.Native;
using static ObvaRia.Sandboxcs.Native.NativeMethods;

namespace ObvaRia.Sandboxcs.Services;

/// <summary>
/// Runs the configured program in a job object that carries its limits, feeds its stdin, passes
/// its output through, and watches time, CPU, memory and files until it ends.
/// </summary>
public class SandboxRunner
{
    private const string AppContainerName = "ObvaRia.Sandboxcs";

    public SandboxReport Run(SandboxConfig config)
    {
        config.ApplyModeDefaults();
        // The two output readers and the input writer each hold a pool thread for the whole run.
        ThreadPool.GetMinThreads(out int workers, out int completionPorts);
        ThreadPool.SetMinThreads(Math.Max(workers, 4), completionPorts);
        var report = new SandboxReport { Mode = config.Mode };
        try
        {
            Execute(config, report);
        }
        catch (Exception ex)
        {
            report.Status = SandboxReport.SystemError;
            report.Message = ex.Message;
        }
        return report;
    }

    private static void Execute(SandboxConfig config, SandboxReport report)
    {
        string cwd = Path.GetFullPath(config.WorkingDir);
        foreach (var (rel, content) in config.WriteFiles)
            File.WriteAllText(PrepareTarget(cwd, rel), content);
        foreach (var (rel, source) in config.CopyFiles)
            File.Copy(source, PrepareTarget(cwd, rel), true);
        byte[]? input = config.StdinFile != "" ? File.ReadAllBytes(config.StdinFile)
            : config.StdinPipe ? null : Encoding.UTF8.GetBytes(config.StdinData);

        var monitor = new FileMonitor();
        monitor.Init(cwd, config.MaxFileSizeBytes, config.MaxFileCount);

        var (inRead, inWrite) = CreateChildPipe(parentReads: false);
        var (outRead, outWrite) = CreateChildPipe(parentReads: true);
        var (errRead, errWrite) = CreateChildPipe(parentReads: true);
        IntPtr job = CreateJobObjectW(IntPtr.Zero, null);
        Check(job != IntPtr.Zero, "CreateJobObject");
        var limits = new JOBOBJECT_EXTENDED_LIMIT_INFORMATION();
        // The cap sits above the limit so that the peak can pass the limit and be reported.
        limits.ProcessMemoryLimit = (nuint)(config.MemoryLimitMb * 2 * 1024 * 1024);
        limits.BasicLimitInformation.Affinity = (nuint)1 << (int)config.CoreAffinity;
        limits.BasicLimitInformation.LimitFlags = JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE | JOB_OBJECT_LIMIT_PROCESS_MEMORY | JOB_OBJECT_LIMIT_AFFINITY;
        if (!config.AllowChildProcess)
        {
            limits.BasicLimitInformation.LimitFlags |= JOB_OBJECT_LIMIT_ACTIVE_PROCESS;
            limits.BasicLimitInformation.ActiveProcessLimit = 1;
        }
        Check(SetInformationJobObject(job, JobObjectExtendedLimitInformation, ref limits, (uint)Marshal.SizeOf(limits)), "SetInformationJobObject");

        var startup = new STARTUPINFOEXW
        {
            cb = Marshal.SizeOf<STARTUPINFOEXW>(),
            dwFlags = (int)STARTF_USESTDHANDLES,
            hStdInput = inRead,
            hStdOutput = outWrite,
            hStdError = errWrite,
        };
        uint flags = CREATE_SUSPENDED | CREATE_UNICODE_ENVIRONMENT;
        IntPtr sid = IntPtr.Zero, capabilities = IntPtr.Zero;
        if (config.UseAppContainer)
        {
            sid = PrepareAppContainer(cwd, ref startup, out capabilities);
            flags |= EXTENDED_STARTUPINFO_PRESENT;
        }
        IntPtr environment = Marshal.StringToHGlobalUni(EnvironmentBlock(config));
        bool started = CreateProcessW(null, new StringBuilder(config.ExecCommand), IntPtr.Zero, IntPtr.Zero, true, flags,
            environment, cwd, ref startup, out var process);
        int startError = Marshal.GetLastPInvokeError();
        Marshal.FreeHGlobal(environment);
        if (config.UseAppContainer)
        {
            DeleteProcThreadAttributeList(startup.lpAttributeList);
            Marshal.FreeHGlobal(startup.lpAttributeList);
            Marshal.FreeHGlobal(capabilities);
            FreeSid(sid);
        }
        CloseHandle(inRead);
        CloseHandle(outWrite);
        CloseHandle(errWrite);

        string? verdict = null;
        void End(string status, string message)
        {
            if (Interlocked.CompareExchange(ref verdict, status, null) == null)
                report.Message = message;
            TerminateJobObject(job, 1);
        }

        using var stdout = new StreamOutputReader(outRead, Console.OpenStandardOutput(), config.MaxStdoutBytes,
            () => End(SandboxReport.OutputLimitExceeded, $"Output limit of {config.MaxStdoutBytes} bytes exceeded on stdout"));
        using var stderr = new StreamOutputReader(errRead, Console.OpenStandardError(), config.MaxStderrBytes,
            () => End(SandboxReport.OutputLimitExceeded, $"Output limit of {config.MaxStderrBytes} bytes exceeded on stderr"));
        using var stdin = new StreamInputWriter(inWrite);
        if (!started)
        {
            CloseHandle(job);
            throw new Win32Exception(startError, $"CreateProcess failed with Windows error {startError}");
        }
        Check(AssignProcessToJobObject(job, process.hProcess), "AssignProcessToJobObject");
        stdout.Start();
        stderr.Start();
        var clock = Stopwatch.StartNew();
        ResumeThread(process.hThread);
        if (input == null)
            stdin.StartStreaming(Console.OpenStandardInput());
        else
            Task.Run(() => stdin.WriteDataAndClose(input));

        void Watch()
        {
            report.Metrics = ReadMetrics(job);
            if (report.Metrics.CpuTimeMs > config.CpuLimitMs)
                End(SandboxReport.TimeLimitExceeded, $"CPU time limit of {config.CpuLimitMs} ms exceeded");
            if (report.Metrics.PeakMemoryBytes > config.MemoryLimitMb * 1024 * 1024)
                End(SandboxReport.MemoryLimitExceeded, $"Memory limit of {config.MemoryLimitMb} MB exceeded");
            var files = monitor.Check();
            report.Files = files.ModifiedOrCreatedFiles;
            if (files.LimitExceeded)
                End(SandboxReport.FileLimitExceeded, files.ViolatedReason);
        }

        while (verdict == null && WaitForSingleObject(process.hProcess, 10) == WAIT_TIMEOUT)
        {
            if ((ulong)clock.ElapsedMilliseconds > config.TimeLimitMs)
                End(SandboxReport.TimeLimitExceeded, $"Wall-clock time limit of {config.TimeLimitMs} ms exceeded");
            else
                Watch();
        }
        WaitForSingleObject(process.hProcess, INFINITE);
        report.TimeMs = clock.ElapsedMilliseconds;
        Watch();
        GetExitCodeProcess(process.hProcess, out uint exitCode);
        // Closing the job ends whatever the program left running, so that its pipes close.
        CloseHandle(job);
        stdout.WaitFinish();
        stderr.WaitFinish();
        stdin.WaitFinish();
        CloseHandle(process.hThread);
        CloseHandle(process.hProcess);

        report.ExitCode = exitCode;
        report.StdoutBytes = stdout.TotalBytesRead;
        report.StderrBytes = stderr.TotalBytesRead;
        report.Status = verdict ?? (exitCode == 0 ? SandboxReport.Accepted : SandboxReport.RuntimeError);
        if (verdict == null && exitCode != 0)
            report.Message = $"Exit code {exitCode}";
    }

    private static string PrepareTarget(string cwd, string rel)
    {
        string path = Path.Combine(cwd, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return path;
    }

    private static (IntPtr Read, IntPtr Write) CreateChildPipe(bool parentReads)
    {
        var attributes = new SECURITY_ATTRIBUTES { nLength = Marshal.SizeOf<SECURITY_ATTRIBUTES>(), bInheritHandle = true };
        Check(CreatePipe(out IntPtr read, out IntPtr write, ref attributes, 0), "CreatePipe");
        Check(SetHandleInformation(parentReads ? read : write, HANDLE_FLAG_INHERIT, 0), "SetHandleInformation");
        return (read, write);
    }

    private static string EnvironmentBlock(SandboxConfig config)
    {
        var variables = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (config.InheritEnvironment)
        {
            foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
                variables[(string)entry.Key] = (string?)entry.Value ?? "";
        }
        foreach (var (name, value) in config.Env)
            variables[name] = value;
        return string.Concat(variables.Select(v => $"{v.Key}={v.Value}\0")) + "\0";
    }

    /// <summary>
    /// Creates (or, when it exists, derives) the AppContainer profile, grants it the working
    /// folder, and puts its SECURITY_CAPABILITIES, with no capabilities, into the attribute list.
    /// </summary>
    private static IntPtr PrepareAppContainer(string cwd, ref STARTUPINFOEXW startup, out IntPtr capabilities)
    {
        if (CreateAppContainerProfile(AppContainerName, AppContainerName, AppContainerName, IntPtr.Zero, 0, out IntPtr sid) != 0)
            Check((uint)DeriveAppContainerSidFromAppContainerName(AppContainerName, out sid), "DeriveAppContainerSidFromAppContainerName");

        Check(GetNamedSecurityInfoW(cwd, SE_FILE_OBJECT, DACL_SECURITY_INFORMATION, IntPtr.Zero, IntPtr.Zero, out IntPtr dacl,
            IntPtr.Zero, out IntPtr descriptor), "GetNamedSecurityInfo");
        var access = new EXPLICIT_ACCESS_W
        {
            grfAccessPermissions = GENERIC_ALL,
            grfAccessMode = GRANT_ACCESS,
            grfInheritance = SUB_CONTAINERS_AND_OBJECTS_INHERIT,
            Trustee = new TRUSTEE_W { TrusteeForm = TRUSTEE_IS_SID, TrusteeType = TRUSTEE_IS_WELL_KNOWN_GROUP, ptstrName = sid },
        };
        Check(SetEntriesInAclW(1, ref access, dacl, out IntPtr newDacl), "SetEntriesInAcl");
        Check(SetNamedSecurityInfoW(cwd, SE_FILE_OBJECT, DACL_SECURITY_INFORMATION, IntPtr.Zero, IntPtr.Zero, newDacl, IntPtr.Zero),
            "SetNamedSecurityInfo");
        LocalFree(newDacl);
        LocalFree(descriptor);

        capabilities = Marshal.AllocHGlobal(Marshal.SizeOf<SECURITY_CAPABILITIES>());
        Marshal.StructureToPtr(new SECURITY_CAPABILITIES { AppContainerSid = sid }, capabilities, false);
        IntPtr size = IntPtr.Zero;
        InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
        startup.lpAttributeList = Marshal.AllocHGlobal(size);
        Check(InitializeProcThreadAttributeList(startup.lpAttributeList, 1, 0, ref size), "InitializeProcThreadAttributeList");
        Check(UpdateProcThreadAttribute(startup.lpAttributeList, 0, PROC_THREAD_ATTRIBUTE_SECURITY_CAPABILITIES, capabilities,
            Marshal.SizeOf<SECURITY_CAPABILITIES>(), IntPtr.Zero, IntPtr.Zero), "UpdateProcThreadAttribute");
        return sid;
    }

    private static JobMetrics ReadMetrics(IntPtr job)
    {
        QueryInformationJobObject(job, JobObjectBasicAndIoAccountingInformation, out JOBOBJECT_BASIC_AND_IO_ACCOUNTING_INFORMATION accounting,
            (uint)Marshal.SizeOf<JOBOBJECT_BASIC_AND_IO_ACCOUNTING_INFORMATION>(), IntPtr.Zero);
        QueryInformationJobObject(job, JobObjectExtendedLimitInformation, out JOBOBJECT_EXTENDED_LIMIT_INFORMATION extended,
            (uint)Marshal.SizeOf<JOBOBJECT_EXTENDED_LIMIT_INFORMATION>(), IntPtr.Zero);
        // Job times are in 100-nanosecond units.
        ulong user = (ulong)accounting.TotalUserTime / 10_000, kernel = (ulong)accounting.TotalKernelTime / 10_000;
        return new JobMetrics
        {
            PeakMemoryBytes = extended.PeakProcessMemoryUsed,
            CpuTimeMs = user + kernel,
            UserTimeMs = user,
            KernelTimeMs = kernel,
            ReadOpCount = accounting.IoInfo.ReadOperationCount,
            WriteOpCount = accounting.IoInfo.WriteOperationCount,
            ReadBytes = accounting.IoInfo.ReadTransferCount,
            WriteBytes = accounting.IoInfo.WriteTransferCount,
        };
    }

    private static void Check(bool ok, string call) => Check(ok ? 0 : (uint)Marshal.GetLastPInvokeError(), call);

    private static void Check(uint error, string call)
    {
        if (error != 0)
            throw new Win32Exception((int)error, $"{call} failed with Windows error {error}");
    }
}
