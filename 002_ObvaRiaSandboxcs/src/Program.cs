/*
 * Collects sandbox settings from the command line into a SandboxConfig and hands it to
 * SandboxRunner. When a control pipe is named, it first receives a JSON payload over that pipe,
 * which overrides the command-line values. It then sends the report JSON back over the control
 * pipe if that is still connected, otherwise to the report pipe if one is named, and otherwise to
 * stderr. The exit code is 0 only when the report status equals SandboxReport.Accepted; it is 1
 * for any other status, for an empty argument list, or when the control pipe cannot be reached.
 */
using System.Text.Json;
using ObvaRia.Sandboxcs.Models;
using ObvaRia.Sandboxcs.Services;

namespace ObvaRia.Sandboxcs;

class Program
{
    static int Main(string[] args)
    {
        // An empty argument list prints help but returns 1, while an explicit --help returns 0.
        if (args.Length == 0)
        {
            PrintHelp();
            return 1;
        }

        var config = new SandboxConfig();
        // The client is created before parsing so the using block below disposes it on every
        // return path; it stays unconnected unless a control pipe name ends up in the config.
        var client = new BidirectionalPipeClient();

        // Options are applied left to right, so a later option overwrites an earlier one, for
        // example "--compile --run" leaves Mode as "run". If a value-taking option is the last
        // argument, its length guard fails, no branch matches, and it is skipped just like an
        // unknown argument.
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            if (a == "--help" || a == "-h")
            {
                PrintHelp();
                return 0;
            }
            else if ((a == "--pipe" || a == "--control-pipe") && i + 1 < args.Length)
            {
                // Pre-incrementing i consumes the value here, and the loop's own i++ then moves
                // past it to the next option.
                config.ControlPipeName = args[++i];
            }
            else if (a == "--mode" && i + 1 < args.Length)
            {
                config.Mode = args[++i];
            }
            else if (a == "--compile")
            {
                config.Mode = "compile";
            }
            else if (a == "--run")
            {
                config.Mode = "run";
            }
            else if (a == "--exec" && i + 1 < args.Length)
            {
                config.ExecCommand = args[++i];
            }
            else if (a == "--cwd" && i + 1 < args.Length)
            {
                config.WorkingDir = args[++i];
            }
            else if (a == "--stdin" && i + 1 < args.Length)
            {
                config.StdinFile = args[++i];
            }
            else if (a == "--stdin-raw" && i + 1 < args.Length)
            {
                config.StdinData = args[++i];
            }
            else if (a == "--stdin-pipe")
            {
                config.StdinPipe = true;
            }
            else if (a == "--report-pipe" && i + 1 < args.Length)
            {
                config.ReportPipeName = args[++i];
            }
            else if (a == "--time" && i + 1 < args.Length)
            {
                // ulong.Parse is not caught here, so a value such as "abc" or "-5" throws and ends
                // the process before anything runs.
                config.TimeLimitMs = ulong.Parse(args[++i]);
            }
            else if (a == "--cpu" && i + 1 < args.Length)
            {
                config.CpuLimitMs = ulong.Parse(args[++i]);
            }
            else if (a == "--mem" && i + 1 < args.Length)
            {
                config.MemoryLimitMb = ulong.Parse(args[++i]);
            }
            else if (a == "--core" && i + 1 < args.Length)
            {
                config.CoreAffinity = uint.Parse(args[++i]);
            }
            else if (a == "--max-out" && i + 1 < args.Length)
            {
                config.MaxStdoutBytes = ulong.Parse(args[++i]);
            }
            else if (a == "--max-err" && i + 1 < args.Length)
            {
                config.MaxStderrBytes = ulong.Parse(args[++i]);
            }
            else if (a == "--max-file-size" && i + 1 < args.Length)
            {
                config.MaxFileSizeBytes = ulong.Parse(args[++i]);
            }
            else if (a == "--max-file-count" && i + 1 < args.Length)
            {
                config.MaxFileCount = uint.Parse(args[++i]);
            }
            else if (a == "--allow-child")
            {
                config.AllowChildProcess = true;
                // AllowChildExplicitlySet lets later code tell a deliberate choice apart from the
                // default value; both --allow-child and --no-allow-child set it, and whichever
                // comes last decides AllowChildProcess.
                config.AllowChildExplicitlySet = true;
            }
            else if (a == "--no-allow-child")
            {
                config.AllowChildProcess = false;
                config.AllowChildExplicitlySet = true;
            }
            else if (a == "--appcontainer")
            {
                config.UseAppContainer = true;
            }
            else if (a == "--env" && i + 1 < args.Length)
            {
                string envVar = args[++i];
                int eq = envVar.IndexOf('=');
                // Requiring eq > 0 drops "=x" (empty name) and "NOEQUALS". "A=b=c" splits at the
                // first '=' into key "A" and value "b=c", and "A=" gives an empty value.
                if (eq > 0)
                {
                    config.Env[envVar[..eq]] = envVar[(eq + 1)..];
                }
            }
            else if (a == "--env-json" && i + 1 < args.Length)
            {
                // JSON entries are merged into the same Env dictionary, so they and --env options
                // overwrite each other by key in argument order.
                ApplyEnvJson(config, args[++i]);
            }
            else if (a == "--env-json-file" && i + 1 < args.Length)
            {
                string f = args[++i];
                // A path that does not exist is skipped silently.
                if (File.Exists(f)) ApplyEnvJson(config, File.ReadAllText(f));
            }
            else if (a == "--no-inherit-env")
            {
                config.InheritEnvironment = false;
            }
            else if (a == "--write-file" && i + 2 < args.Length)
            {
                // This option takes two values, so it needs i + 2 < args.Length; both are
                // consumed.
                string rel = args[++i];
                string cont = args[++i];
                // Entries are keyed by relative path, so naming the same path twice keeps the last
                // content.
                config.WriteFiles[rel] = cont;
            }
            else if (a == "--copy-file" && i + 2 < args.Length)
            {
                string rel = args[++i];
                string src = args[++i];
                config.CopyFiles[rel] = src;
            }
        }

        using (client)
        {
            // If control pipe is specified, connect first to receive parameters
            if (!string.IsNullOrEmpty(config.ControlPipeName))
            {
                // This waits up to 5000 ms for the server end of the pipe; a failure aborts before
                // anything is run.
                if (!client.Connect(config.ControlPipeName, 5000))
                {
                    Console.Error.WriteLine($"Failed to connect to control pipe: {config.ControlPipeName}");
                    return 1;
                }

                // A null or empty payload, which ReadConfigPayload returns on any read problem,
                // leaves the command-line config unchanged.
                string? configPayload = client.ReadConfigPayload();
                if (!string.IsNullOrEmpty(configPayload))
                {
                    // This is applied after command-line parsing, so any field present in the JSON
                    // wins over the matching option.
                    ApplyJsonConfig(config, configPayload);
                }
            }

            var report = new SandboxRunner().Run(config);

            string jsonOut = report.ToJson();

            // The control connection takes priority, and the report goes back over the same pipe
            // it came from. The dedicated report pipe is used only when no control connection is
            // open.
            if (client.IsConnected)
            {
                client.SendReport(jsonOut);
            }
            else if (!string.IsNullOrEmpty(config.ReportPipeName))
            {
                PipeHelper.SendReportToNamedPipe(config.ReportPipeName, jsonOut, 5000);
            }
            else
            {
                // With no pipe available, the report is written to stderr, keeping stdout for the
                // help text.
                Console.Error.WriteLine(jsonOut);
            }

            return report.Status == SandboxReport.Accepted ? 0 : 1;
        }
    }

    /// <summary>
    /// This expects a JSON object whose values are all strings. A non-object, or a number or
    /// boolean value, makes Deserialize throw before the loop runs, so the whole text is dropped
    /// and no entry is applied.
    /// </summary>
    private static void ApplyEnvJson(SandboxConfig cfg, string jsonText)
    {
        try
        {
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(jsonText);
            if (dict != null)
            {
                foreach (var kvp in dict)
                {
                    cfg.Env[kvp.Key] = kvp.Value;
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Keys are matched case-sensitively and read in the fixed order below. An exception stops the
    /// processing partway: with {"mode":"run","timeLimitMs":"100"}, Mode is already set when
    /// GetUInt64 throws on the string, so Mode stays changed and every later key is skipped.
    /// </summary>
    private static void ApplyJsonConfig(SandboxConfig cfg, string configJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(configJson);
            var root = doc.RootElement;

            if (root.TryGetProperty("mode", out var modeProp))
                cfg.Mode = modeProp.GetString() ?? cfg.Mode;
            if (root.TryGetProperty("exec", out var execProp))
                cfg.ExecCommand = execProp.GetString() ?? cfg.ExecCommand;
            if (root.TryGetProperty("cwd", out var cwdProp))
                cfg.WorkingDir = cwdProp.GetString() ?? cfg.WorkingDir;
            if (root.TryGetProperty("stdin", out var stdinProp))
                cfg.StdinData = stdinProp.GetString() ?? cfg.StdinData;
            if (root.TryGetProperty("stdinFile", out var stdinFileProp))
                cfg.StdinFile = stdinFileProp.GetString() ?? cfg.StdinFile;
            if (root.TryGetProperty("stdinPipe", out var stdinPipeProp))
                cfg.StdinPipe = stdinPipeProp.GetBoolean();
            if (root.TryGetProperty("timeLimitMs", out var timeProp))
                cfg.TimeLimitMs = timeProp.GetUInt64();
            if (root.TryGetProperty("cpuLimitMs", out var cpuProp))
                cfg.CpuLimitMs = cpuProp.GetUInt64();
            if (root.TryGetProperty("memoryLimitMb", out var memProp))
                cfg.MemoryLimitMb = memProp.GetUInt64();
            if (root.TryGetProperty("coreAffinity", out var coreProp))
                cfg.CoreAffinity = coreProp.GetUInt32();
            if (root.TryGetProperty("maxStdoutBytes", out var maxOutProp))
                cfg.MaxStdoutBytes = maxOutProp.GetUInt64();
            if (root.TryGetProperty("maxStderrBytes", out var maxErrProp))
                cfg.MaxStderrBytes = maxErrProp.GetUInt64();
            if (root.TryGetProperty("maxFileSizeBytes", out var fileSizeProp))
                cfg.MaxFileSizeBytes = fileSizeProp.GetUInt64();
            if (root.TryGetProperty("maxFileCount", out var fileCountProp))
                cfg.MaxFileCount = fileCountProp.GetUInt32();
            // As with the command-line flags, this marks the choice as explicit so it can be told
            // apart from the default.
            if (root.TryGetProperty("allowChildProcess", out var childProp))
            {
                cfg.AllowChildProcess = childProp.GetBoolean();
                cfg.AllowChildExplicitlySet = true;
            }
            if (root.TryGetProperty("appcontainer", out var appProp))
                cfg.UseAppContainer = appProp.GetBoolean();
            // The ValueKind check means a non-object "env" is ignored rather than throwing.
            // Entries merge into the existing Env, and a JSON null value becomes an empty string.
            if (root.TryGetProperty("env", out var envProp) && envProp.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in envProp.EnumerateObject())
                {
                    cfg.Env[prop.Name] = prop.Value.GetString() ?? "";
                }
            }
            if (root.TryGetProperty("writeFiles", out var wfProp) && wfProp.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in wfProp.EnumerateObject())
                {
                    cfg.WriteFiles[prop.Name] = prop.Value.GetString() ?? "";
                }
            }
            // The same merge rule applies here: keys are relative destination paths, values are
            // source paths, and a non-string value throws and ends parsing at that entry.
            if (root.TryGetProperty("copyFiles", out var cfProp) && cfProp.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in cfProp.EnumerateObject())
                {
                    cfg.CopyFiles[prop.Name] = prop.Value.GetString() ?? "";
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// The help text goes to stdout, while reports and errors go to stderr.
    /// </summary>
    static void PrintHelp()
    {
        Console.WriteLine("AI Judge Native Windows Sandbox (C# Edition)");
        Console.WriteLine("Usage: ObvaRia.Sandboxcs.exe [options]\n");
        Console.WriteLine("Options:");
        Console.WriteLine("  --mode <compile|run>    Execution mode (default: run)");
        Console.WriteLine("  --compile               Shortcut for --mode compile");
        Console.WriteLine("  --run                   Shortcut for --mode run");
        Console.WriteLine("  --exec <cmdline>        Command line of program to execute");
        Console.WriteLine("  --cwd <dir>             Working directory for process");
        Console.WriteLine("  --stdin <file>          File to pipe into process standard input");
        Console.WriteLine("  --stdin-raw <string>    Raw string to feed into process stdin");
        Console.WriteLine("  --stdin-pipe            Stream parent stdin transparently to process");
        Console.WriteLine("  --time <ms>             Wall-clock time limit in milliseconds");
        Console.WriteLine("  --cpu <ms>              CPU time limit in milliseconds");
        Console.WriteLine("  --mem <mb>              Memory limit in megabytes");
        Console.WriteLine("  --core <n>              CPU core affinity index (default: 0)");
        Console.WriteLine("  --max-out <bytes>       Maximum stdout size before termination");
        Console.WriteLine("  --max-err <bytes>       Maximum stderr size before termination");
        Console.WriteLine("  --max-file-size <bytes> Maximum allowed single file size in cwd");
        Console.WriteLine("  --max-file-count <n>    Maximum allowed total file count in cwd");
        Console.WriteLine("  --env <K=V>             Set custom environment variable");
        Console.WriteLine("  --env-json <json>       JSON dictionary of environment variables");
        Console.WriteLine("  --env-json-file <file>  JSON file of environment variables");
        Console.WriteLine("  --no-inherit-env        Do not inherit parent process environment");
        Console.WriteLine("  --pipe <name>           Bidirectional Named Pipe control channel");
        Console.WriteLine("  --report-pipe <name>    Dedicated Named pipe to send execution metrics JSON");
        Console.WriteLine("  --write-file <rel> <c>  Pre-write file in working directory");
        Console.WriteLine("  --copy-file <rel> <s>   Pre-copy file into working directory");
        Console.WriteLine("  --allow-child           Allow process to create child processes");
        Console.WriteLine("  --no-allow-child        Block process from creating child processes");
        Console.WriteLine("  --help                  Show this help message\n");
    }
}
