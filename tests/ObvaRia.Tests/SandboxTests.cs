using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace ObvaRia.Tests;

// Runs the built sandbox as its users do, on small programs.
public class SandboxTests
{
    const string Python = "/usr/bin/python3";
    const string Fork = "sh -c \"ls > /dev/null && echo forked\"";

    record Result(int ExitCode, string Stdout, string Stderr, JsonElement Report)
    {
        public string? Status => Report.GetProperty("status").GetString();
    }

    static Result Run(string[] args, string stdin = "")
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ObvaRia.Sandboxcs.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        process.StandardInput.Write(stdin);
        process.StandardInput.Close();
        var stdout = process.StandardOutput.ReadToEndAsync();
        string stderr = process.StandardError.ReadToEnd();
        process.WaitForExit();
        string last = stderr.TrimEnd().Split('\n')[^1];
        return new Result(process.ExitCode, stdout.Result, stderr, last.StartsWith('{') ? JsonDocument.Parse(last).RootElement : default);
    }

    static string[] Words(string text) => text.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    static string NewFolder() => Directory.CreateTempSubdirectory("obvaria-").FullName;

    [Fact]
    public void HelpExitsZeroAndNoArgumentsExitsOne()
    {
        var help = Run(["--help"]);
        Assert.Equal(0, help.ExitCode);
        Assert.Contains("Usage:", help.Stdout);
        Assert.Equal(1, Run([]).ExitCode);
    }

    [Fact]
    public void RunsProgramPassesOutputThroughAndReportsRuntimeError()
    {
        var result = Run(["--exec", "sh -c \"read a; echo got $a; echo oops >&2; exit 3\"", "--stdin-raw", "hello"]);
        Assert.Equal(1, result.ExitCode);
        Assert.Equal("got hello\n", result.Stdout);
        Assert.StartsWith("oops\n", result.Stderr);
        Assert.Equal("Runtime Error", result.Status);
        Assert.Equal(3, result.Report.GetProperty("exitCode").GetInt32());
    }

    [Theory]
    [InlineData("nosuchprogram")]
    [InlineData("")]
    public void ProgramThatCannotStartIsSystemError(string command)
    {
        var result = Run(["--exec", command]);
        Assert.Equal(1, result.ExitCode);
        Assert.Equal("System Error", result.Status);
    }

    [Theory]
    [InlineData("--stdin-raw", "raw")]
    [InlineData("--stdin", "file")]
    [InlineData("--stdin-pipe", "piped")]
    [InlineData("", "")]
    public void FeedsStandardInput(string option, string expected)
    {
        string file = Path.Combine(NewFolder(), "in.txt");
        File.WriteAllText(file, "file");
        string[] args = option switch { "--stdin-raw" => [option, "raw"], "--stdin" => [option, file], "" => [], _ => [option] };
        var result = Run([.. args, "--exec", "cat"], stdin: "piped");
        Assert.Equal(expected, result.Stdout);
        Assert.Equal("Accepted", result.Status);
    }

    [Fact]
    public void WallClockLimitEndsTheProgram()
    {
        var clock = Stopwatch.StartNew();
        var result = Run(["--exec", "sleep 5", "--time", "500"]);
        Assert.Equal("Time Limit Exceeded", result.Status);
        Assert.InRange(clock.ElapsedMilliseconds, 0, 4000);
    }

    [Fact]
    public void CpuLimitEndsTheProgramAndMetricsAreFilled()
    {
        var result = Run(["--exec", $"{Python} -c \"while True: pass\"", "--cpu", "300", "--time", "5000"]);
        Assert.Equal("Time Limit Exceeded", result.Status);
        Assert.Contains("CPU", result.Report.GetProperty("message").GetString());
        Assert.InRange(result.Report.GetProperty("metrics").GetProperty("cpuTimeMs").GetInt64(), 300, 4000);
    }

    [Theory]
    [InlineData(200, "Memory Limit Exceeded")]
    [InlineData(10, "Accepted")]
    public void MemoryLimitReportsPeak(int megabytes, string status)
    {
        var result = Run(["--mem", "64", "--exec", $"{Python} -c \"x = [bytes([120]) * 1048576 for i in range({megabytes})]\""]);
        Assert.Equal(status, result.Status);
        long peak = result.Report.GetProperty("metrics").GetProperty("peakMemoryBytes").GetInt64();
        Assert.Equal(megabytes > 64, peak > 64 << 20);
        Assert.NotEqual(0, peak);
    }

    [Fact]
    public void OutputIsCutAtTheCap()
    {
        var result = Run(["--max-out", "1000", "--exec", $"{Python} -c \"print(1000000 * chr(120))\""]);
        Assert.Equal("Output Limit Exceeded", result.Status);
        Assert.Equal(new string('x', 1000), result.Stdout);
    }

    [Theory]
    [InlineData("", "open('big','w').write('x'*300000)", "File size limit")]
    [InlineData("--max-file-count 2", "[open(n,'w') for n in 'abc']", "File count limit")]
    public void FileLimitsInTheWorkingFolder(string options, string code, string reason)
    {
        var result = Run([.. Words(options), "--cwd", NewFolder(), "--exec", $"{Python} -c \"{code}\""]);
        Assert.Equal("File Limit Exceeded", result.Status);
        Assert.StartsWith(reason, result.Report.GetProperty("message").GetString());
        Assert.NotEmpty(result.Report.GetProperty("files").EnumerateArray());
    }

    [Fact]
    public void CompileModeHasLargerDefaults()
    {
        var result = Run(["--compile", "--cwd", NewFolder(), "--exec", $"{Python} -c \"open('big','w').write('x'*300000)\""]);
        Assert.Equal("Accepted", result.Status);
        Assert.Equal("compile", result.Report.GetProperty("mode").GetString());
    }

    [Fact]
    public void WrittenAndCopiedFilesAreInPlaceAndNotNew()
    {
        string dir = NewFolder(), source = Path.Combine(NewFolder(), "source.txt");
        File.WriteAllText(source, "copied");
        var result = Run(["--cwd", dir, "--write-file", "a.txt", "hi ", "--copy-file", "b.txt", source, "--exec", "cat a.txt b.txt"]);
        Assert.Equal("hi copied", result.Stdout);
        Assert.Empty(result.Report.GetProperty("files").EnumerateArray());
    }

    [Theory]
    [InlineData("--env FOO=bar", "bar,home")]
    [InlineData("--env FOO=bar --no-inherit-env", "bar,")]
    [InlineData("--env-json {\"FOO\":\"json\"}", "json,home")]
    public void EnvironmentIsInheritedAndOverlaid(string options, string expected)
    {
        var result = Run([.. Words(options), "--exec", "sh -c \"echo $FOO,${HOME:+home}\""]);
        Assert.Equal(expected + "\n", result.Stdout);
        Assert.Equal(0, result.ExitCode);
    }

    [Theory]
    [InlineData("", false)]
    [InlineData("--allow-child", true)]
    [InlineData("--compile", true)]
    [InlineData("--compile --no-allow-child", false)]
    public void ChildProcessesFollowModeAndFlag(string options, bool allowed)
    {
        var result = Run([.. Words(options), "--exec", Fork]);
        Assert.Equal(allowed, result.Stdout.Contains("forked"));
        Assert.Equal(allowed ? "Accepted" : "Runtime Error", result.Status);
    }

    [Fact]
    public void RunsOnTheGivenCore()
    {
        Assert.Equal("Cpus_allowed_list:\t1\n", Run(["--core", "1", "--exec", "grep Cpus_allowed_list /proc/self/status"]).Stdout);
    }

    [Fact]
    public async Task ControlPipeConfigOverridesCommandLineAndGetsTheReport()
    {
        string name = "obvaria-" + Guid.NewGuid().ToString("N");
        using var server = new NamedPipeServerStream(name, PipeDirection.InOut);
        var run = Task.Run(() => Run(["--pipe", name, "--exec", "false"]));
        await server.WaitForConnectionAsync();
        byte[] config = Encoding.UTF8.GetBytes("""{"exec": "sh -c \"echo $X\"", "env": {"X": "from pipe"}}""");
        server.Write(BitConverter.GetBytes(config.Length));
        server.Write(config);
        string report = new StreamReader(server).ReadToEnd();
        var result = await run;
        Assert.Equal("from pipe\n", result.Stdout);
        Assert.Equal("Accepted", JsonDocument.Parse(report).RootElement.GetProperty("status").GetString());
        Assert.Equal(0, result.ExitCode);
    }

    [Fact]
    public async Task ReportPipeReceivesTheReport()
    {
        string name = "obvaria-" + Guid.NewGuid().ToString("N");
        using var server = new NamedPipeServerStream(name, PipeDirection.In);
        var run = Task.Run(() => Run(["--report-pipe", name, "--exec", "true"]));
        await server.WaitForConnectionAsync();
        string report = new StreamReader(server).ReadToEnd();
        Assert.Equal("Accepted", JsonDocument.Parse(report).RootElement.GetProperty("status").GetString());
        Assert.DoesNotContain("status", (await run).Stderr);
    }

    [Fact]
    public void AppContainerHasNoNetwork()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var endpoint = (IPEndPoint)listener.LocalEndpoint;
        string connect = $"{Python} -c \"import socket; socket.create_connection(('{endpoint.Address}', {endpoint.Port}))\"";
        Assert.Equal("Accepted", Run(["--exec", connect]).Status);
        Assert.Equal("Runtime Error", Run(["--appcontainer", "--exec", connect]).Status);
    }
}
