/*
 * Holds the settings for one sandboxed execution, mapped to and from JSON keys by the
 * JsonPropertyName attributes, starting from empty strings, false and zero. A zero limit means
 * unset, so ApplyModeDefaults should run after the values are loaded: it fills each zero limit
 * with a compile or run default. It also sets AllowChildProcess from the mode unless
 * AllowChildExplicitlySet is true, so a loaded allowChildProcess value is kept only when that flag
 * is also set.
 */
using static System.StringComparer;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ObvaRia.Sandboxcs.Models;

public class SandboxConfig
{
    [JsonPropertyName("mode")]
    public string Mode { get; set; } = "run";
    [JsonPropertyName("exec")]
    public string ExecCommand { get; set; } = "";
    [JsonPropertyName("cwd")]
    public string WorkingDir { get; set; } = ".";
    [JsonPropertyName("stdin")]
    public string StdinData { get; set; } = "";
    [JsonPropertyName("stdinFile")]
    public string StdinFile { get; set; } = "";
    [JsonPropertyName("stdinPipe")]
    public bool StdinPipe { get; set; } = false;
    [JsonPropertyName("reportPipe")]
    public string ReportPipeName { get; set; } = "";
    [JsonPropertyName("inheritEnvironment")]
    public bool InheritEnvironment { get; set; } = true;
    [JsonPropertyName("timeLimitMs")]
    public ulong TimeLimitMs { get; set; } = 0;
    [JsonPropertyName("cpuLimitMs")]
    public ulong CpuLimitMs { get; set; } = 0;
    [JsonPropertyName("memoryLimitMb")]
    public ulong MemoryLimitMb { get; set; } = 0;
    [JsonPropertyName("coreAffinity")]
    public uint CoreAffinity { get; set; } = 0;
    [JsonPropertyName("env")]
    public Dictionary<string, string> Env { get; set; } = new Dictionary<string, string>(OrdinalIgnoreCase);
    [JsonPropertyName("maxStdoutBytes")]
    public ulong MaxStdoutBytes { get; set; } = 0;
    [JsonPropertyName("maxStderrBytes")]
    public ulong MaxStderrBytes { get; set; } = 0;
    [JsonPropertyName("maxFileSizeBytes")]
    public ulong MaxFileSizeBytes { get; set; } = 0;
    [JsonPropertyName("maxFileCount")]
    public uint MaxFileCount { get; set; } = 0;
    [JsonPropertyName("pipe")]
    public string ControlPipeName { get; set; } = "";
    [JsonPropertyName("allowChildProcess")]
    public bool AllowChildProcess { get; set; } =false;
    /// <summary>
    /// Has no JsonPropertyName, so System.Text.Json matches it by its own property name; only
    /// ApplyModeDefaults reads it.
    /// </summary>
    public bool AllowChildExplicitlySet { get; set; } = false;
    [JsonPropertyName("appcontainer")]
    public bool UseAppContainer { get; set; } = false;
    [JsonPropertyName("writeFiles")]
    public Dictionary<string, string> WriteFiles { get; set; } = new Dictionary<string, string>();
    [JsonPropertyName("copyFiles")]
    public Dictionary<string, string> CopyFiles { get; set; } = new Dictionary<string, string>();

    /// <summary>
    /// Only fields still at zero are changed, so a loaded TimeLimitMs of 5000 stays 5000 in either
    /// mode, while 0 becomes 15000 for compile or 3000 otherwise.
    /// </summary>
    public void ApplyModeDefaults()
    {
        // Any Mode other than "compile", including "run", unknown or empty text, takes the run
        // branch below.
        bool isCompile  = string.Equals(Mode, "compile", System.StringComparison.OrdinalIgnoreCase);

        if (isCompile)
        {
            // Compile defaults — generous enough for tsc, javac, cargo, etc.
            if (TimeLimitMs == 0)
                TimeLimitMs = 15_000;
            if (CpuLimitMs == 0)
                CpuLimitMs = 15_000;
            if (MemoryLimitMb == 0)
                MemoryLimitMb = 2048;
            // 1_048_576 bytes is 1 MiB, and 52_428_800 below is 50 MiB.
            if (MaxStdoutBytes == 0)
                MaxStdoutBytes = 1_048_576;
            if (MaxStderrBytes == 0)
                MaxStderrBytes = 1_048_576;
            if (MaxFileSizeBytes == 0)
                MaxFileSizeBytes = 52_428_800;
            if (MaxFileCount == 0)
                MaxFileCount = 128;
            if (!AllowChildExplicitlySet)
                AllowChildProcess = true;  // compilers spawn sub-processes
        }
        else
        {
            // Run/judge defaults — tight, appropriate for judge workloads.
            if (TimeLimitMs == 0)
                TimeLimitMs = 3000;
            if (CpuLimitMs == 0)
                CpuLimitMs = 3000;
            if (MemoryLimitMb == 0)
                MemoryLimitMb = 1024;
            // 131_072 bytes is 128 KiB, the same cap used for stdout, stderr and each file.
            if (MaxStdoutBytes == 0)
                MaxStdoutBytes = 131_072;
            if (MaxStderrBytes == 0)
                MaxStderrBytes = 131_072;
            if (MaxFileSizeBytes == 0)
                MaxFileSizeBytes = 131_072;
            if (MaxFileCount == 0)
                MaxFileCount = 32;
            if (!AllowChildExplicitlySet)
                AllowChildProcess = false;
        }
    }
}
