/*
 * These tests run the launcher under Mono as a child process and check what it does. xUnit makes a
 * new instance for each test, so each test gets its own temp folder. That folder holds a fresh
 * copy of plugin/ and a fake HOME, plus any app copies and Mono registry entries the test adds.
 * Run passes environment pairs, writes stdin, then returns the exit code and both captured
 * streams. The tests cover message relaying, finding the app by environment variable, recorded
 * path file or uninstall registration, and the failure cases.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Xunit;

// Runs the built plugin/bin/ReaMcpLauncher.exe under Mono as an MCP host does, each case in a temp
// folder of its own that holds a copy of plugin/ and, where needed, of stubs/Example as an
// installed app.
public class LauncherTests : IDisposable
{
    /// <summary>
    /// Starts in the test binary's folder and walks up parent folders until one contains
    /// plugin/connection.json.
    /// </summary>
    private static readonly string Root = FindRoot();
    /// <summary>
    /// Every path a test touches lives under this unique folder, and Dispose deletes the folder
    /// afterwards.
    /// </summary>
    private readonly string temp = Directory.CreateTempSubdirectory("rea-mcp-").FullName;
    private readonly string home;

    public LauncherTests() {
        Copy(Path.Combine(Root, "plugin"), Path.Combine(temp, "plugin"));
        // This folder becomes HOME for the launcher, so Mono's registry and per-user install
        // folders resolve inside temp.
        home = Directory.CreateDirectory(Path.Combine(temp, "home")).FullName;
    }

    public void Dispose() {
        Directory.Delete(temp, true);
    }

    private static string FindRoot() {
        var folder = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(folder, "plugin", "connection.json"))) {
            folder = Path.GetDirectoryName(folder);
        }
        return folder;
    }

    private static void Copy(string source, string destination) {
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories)) {
            // Keeping the relative path rebuilds the source's subfolders. File.Copy does not
            // overwrite, so installing into the same folder twice in one test would throw.
            var target = Path.Combine(destination, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
    }

    /// <summary>
    /// If folder is an absolute path, Path.Combine returns it unchanged, so a test can install
    /// anywhere, for example under home.
    /// </summary>
    private string InstallApp(string folder) {
        Copy(Path.Combine(Root, "stubs", "Example"), Path.Combine(temp, folder));
        return Path.Combine(temp, folder, "Example.exe");
    }

    // Mono keeps HKEY_CURRENT_USER under ~/.mono/registry/CurrentUser, a folder a key.
    private void Register(string key, params string[] namesAndValues) {
        var folder = Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall", key);
        Directory.CreateDirectory(folder);
        var values = new StringBuilder("<values>");
        // Arguments come in name/value pairs. For example, ("DisplayName", "Example") writes
        // <value name="DisplayName" type="string">Example</value>.
        for (var i = 0; i < namesAndValues.Length; i += 2) {
            values.AppendFormat("<value name=\"{0}\" type=\"string\">{1}</value>", namesAndValues[i], namesAndValues[i + 1]);
        }
        File.WriteAllText(Path.Combine(folder, "values.xml"), values.Append("</values>").ToString());
    }

    private (int Code, string Output, string Error) Run(string input, params string[] environment) {
        var exe = Path.Combine(temp, "plugin", "bin", "ReaMcpLauncher.exe");
        var startInfo = new ProcessStartInfo("mono") {
            WorkingDirectory = temp, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        startInfo.ArgumentList.Add(exe);
        var variables = startInfo.Environment;
        // Inherited EXAMPLE_ and XDG variables are removed so the launcher sees only the variables
        // the test passes. The ToList snapshot lets the loop remove entries while it enumerates
        // the keys.
        foreach (var name in variables.Keys.Where(name => name.StartsWith("EXAMPLE_")).ToList()) variables.Remove(name);
        variables.Remove("XDG_CONFIG_HOME");
        variables.Remove("XDG_DATA_HOME");
        variables.Remove("ELECTRON_RUN_AS_NODE");
        variables["HOME"] = home;
        // Environment arguments are name/value pairs, read the same way as Register's.
        for (var i = 0; i < environment.Length; i += 2) variables[environment[i]] = environment[i + 1];

        using (var process = Process.Start(startInfo)) {
            // Both streams are drained asynchronously before stdin is written. Otherwise a full
            // output pipe could block the child while the test is still writing.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            process.StandardInput.Write(input);
            // Closing stdin tells the server its input has ended, so it can finish and exit.
            process.StandardInput.Close();
            Assert.True(process.WaitForExit(60000), "the launcher did not exit");
            return (process.ExitCode, output.Result, error.Result);
        }
    }

    private void AssertStarted(string app, (int Code, string Output, string Error) result) {
        // The launcher's stderr names the full path of the app it started, which shows which
        // lookup source won.
        Assert.Contains("started by " + app, result.Error);
        Assert.Equal(0, result.Code);
    }

    [Fact]
    public void RelaysTheServersStdioAndExitCode() {
        var app = InstallApp("app");
        var result = Run(
            "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2025-06-18\"}}\n" +
            "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/call\",\"params\":{\"name\":\"echo\",\"arguments\":{\"text\":\"hello 안녕\"}}}\n",
            "EXAMPLE_APP", app);
        // Replies are newline-delimited JSON, one object per request, matched to requests by id.
        var replies = result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => JsonDocument.Parse(line).RootElement).ToList();
        Assert.Equal(2, replies.Count);
        Assert.Equal(1, replies[0].GetProperty("id").GetInt32());
        Assert.Equal("2025-06-18", replies[0].GetProperty("result").GetProperty("protocolVersion").GetString());
        Assert.Equal(2, replies[1].GetProperty("id").GetInt32());
        // The non-ASCII text must survive the UTF-8 round trip in both directions.
        Assert.Equal("hello 안녕", replies[1].GetProperty("result").GetProperty("content")[0].GetProperty("text").GetString());
        AssertStarted(app, result);

        // A line that is not JSON makes the stand-in server crash, and its exit code comes back.
        Assert.Equal(1, Run("not json\n", "EXAMPLE_APP", app).Code);
    }

    [Fact]
    public void FindsTheAppByRecordedPathThenSkipsAStaleOne() {
        var app = InstallApp("app");
        var recorded = Path.Combine(Directory.CreateDirectory(Path.Combine(temp, "user-data")).FullName, "application-path.txt");
        // The recorded path ends with a newline, so the launcher must tolerate trailing
        // whitespace.
        File.WriteAllText(recorded, app + "\n");
        AssertStarted(app, Run("", "EXAMPLE_USER_DATA", Path.GetDirectoryName(recorded)));

        var stale = Path.Combine(Directory.CreateDirectory(Path.Combine(temp, "stale")).FullName, "Example.exe");
        File.Copy(app, stale);
        // The record now points at a lone Example.exe copy. The test expects the launcher to pass
        // over it and start the per-user install instead.
        File.WriteAllText(recorded, stale);
        var perUser = InstallApp(Path.Combine(home, ".local/share/Programs/Example"));
        AssertStarted(perUser, Run("", "EXAMPLE_USER_DATA", Path.GetDirectoryName(recorded)));
    }

    [Fact]
    public void FindsTheAppByUninstallRegistration() {
        var app = InstallApp("app");
        // This entry has no InstallLocation, so the app folder has to come from the quoted exe
        // path in UninstallString.
        Register("example-versioned", "DisplayName", "Example 1.2.0", "DisplayVersion", "1.2.0",
            "UninstallString", "\"" + Path.Combine(temp, "app", "Uninstall Example.exe") + "\" /currentuser /S");
        AssertStarted(app, Run(""));

        // Deleting the registry leaves only the plain entry, so the second run exercises
        // InstallLocation alone.
        Directory.Delete(Path.Combine(home, ".mono"), true);
        Register("example", "DisplayName", "Example", "InstallLocation", Path.Combine(temp, "app"));
        AssertStarted(app, Run(""));
    }

    [Fact]
    public void FailsWhenNoSourceHoldsTheApp() {
        // An app and a registration exist but under another name, and no EXAMPLE_ variable is set.
        InstallApp("other");
        Register("other", "DisplayName", "Other", "InstallLocation", Path.Combine(temp, "other"));
        var result = Run("");
        Assert.Contains("설치 위치를 찾지 못했습니다", result.Error);
        Assert.Equal(1, result.Code);
    }

    [Theory]
    [InlineData("{\"id\": \"Example\", \"name\": \"Example\", \"env\": \"EXAMPLE\"}")]
    [InlineData("{\"id\": \"example\", \"name\": \"Ex/ample\", \"env\": \"EXAMPLE\"}")]
    [InlineData("{\"id\": \"example\", \"name\": \"Example\", \"env\": \"example\"}")]
    public void RejectsBadConnectionInfo(string connection) {
        var app = InstallApp("app");
        File.WriteAllText(Path.Combine(temp, "plugin", "connection.json"), connection);
        var result = Run("", "EXAMPLE_APP", app);
        Assert.Equal("플러그인 연결 정보가 올바르지 않습니다.", result.Error.Trim());
        Assert.Equal(1, result.Code);
    }
}
