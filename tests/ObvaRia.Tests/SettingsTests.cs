/*
 * Tests how AppEnvironment resolves its settings: built-in defaults, then the ini file, then the
 * sta file, then values set by the program or passed on the command line. Both files sit beside
 * the test binaries and are deleted before and after every test, so each test starts without them.
 * Command-line cases run the example program in its own dotnet process and check the lines it
 * prints.
 */
using System.Diagnostics;

namespace ObvaRia.Tests;

// One class, so that the tests sharing the files beside the program run one after another.
public class SettingsTests : IDisposable
{
    static readonly string Ini = Path.Combine(AppContext.BaseDirectory, "_ObvaRia.ini");
    static readonly string Sta = Path.Combine(AppContext.BaseDirectory, "_ObvaRia.sta");

    /// <summary>
    /// File.Delete does not throw when the file is absent, so a clean start costs nothing.
    /// </summary>
    public SettingsTests() => Dispose();

    public void Dispose()
    {
        File.Delete(Ini);
        File.Delete(Sta);
    }

    static string RunExample(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ObvaRia.Example.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Reading all output before WaitForExit keeps a full pipe buffer from blocking the child.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    [Fact]
    public void ReadsStaOverIniOverDefaultAndGuaranteeInverse()
    {
        Assert.Equal("https://www.obvaria.example", AppEnvironment.遠址);
        Assert.Equal("2028/12/31 23:59:59", AppEnvironment.保固);
        File.WriteAllText(Ini, "遠址=ini\n保固=ini\n");
        Assert.Equal("ini", AppEnvironment.遠址);
        File.WriteAllText(Sta, "遠址=sta\n保固=sta\n");
        Assert.Equal("sta", AppEnvironment.遠址);
        // With both files present, 保固 keeps the ini value, not the sta one.
        Assert.Equal("ini", AppEnvironment.保固);
    }

    [Fact]
    public void ProgramSettingWinsUntilCleared()
    {
        File.WriteAllText(Sta, "遠址=sta\n遠座=sta\n");
        AppEnvironment.遠址 = "http://program";
        AppEnvironment.遠座 = "ws://program";
        Assert.Equal("http://program", AppEnvironment.遠址);
        Assert.Equal("ws://program", AppEnvironment.遠座);
        // An empty string drops the program value, so reading falls back to the sta file.
        AppEnvironment.遠址 = "";
        AppEnvironment.遠座 = "";
        Assert.Equal("sta", AppEnvironment.遠址);
    }

    [Fact]
    public void SettersPersistToStaAndKeepOtherKeys()
    {
        AppEnvironment.同意合約 = true;
        AppEnvironment.防毒排除 = "done";
        AppEnvironment.軟跡版本 = "1.2";
        Assert.True(AppEnvironment.同意合約);
        Assert.Equal("done", AppEnvironment.防毒排除);
        Assert.Equal("1.2", AppEnvironment.軟跡版本);
        // Setters write to the sta file, and a true flag is stored as 是.
        Assert.Equivalent(new[] { "同意合約=是", "防毒排除=done", "軟跡版本=1.2" }, File.ReadAllLines(Sta));
    }

    [Fact]
    public void CommandLineSetsJudgeFlags()
    {
        string output = RunExample("serverjudge=yes", "clientjudge=no");
        Assert.Contains("IS服裁=True", output);
        Assert.Contains("IS軟裁=False", output);
    }

    [Fact]
    public void OfflineTypeBuildsAddressesFromHostAndPort()
    {
        File.WriteAllText(Ini, "軟型=考生機\n服埠=9000\n");
        Assert.Contains("軟型=考生機", RunExample());
        // Command-line values beat the ini file, so port 8080 replaces 9000 in both addresses.
        string output = RunExample("軟型=離書機", "服埠=8080");
        Assert.Contains("軟型離線=True", output);
        Assert.Contains("遠址=http://localhost:8080", output);
        Assert.Contains("遠座=ws://localhost:8080", output);
    }
}
