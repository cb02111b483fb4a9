/*
 * Reads connection settings from the folder above the launcher, finds an installed Electron app
 * whose resources hold the matching MCP script, and runs that script through the app's binary.
 * Find builds an ordered list of candidate executable paths, and the first one that passes its
 * checks is used. Main then starts the child process and copies the launcher's standard input,
 * output and error to and from it byte for byte. The launcher's exit code is the child's exit
 * code, or 1 if any step throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;

internal class ReaMcpLauncher
{
    /// <summary>
    /// Copies until Read returns 0, which means end of stream, and blocks the calling thread until
    /// then. Flushing after each chunk passes on partial messages at once instead of holding them
    /// until a buffer fills.
    /// </summary>
    private static void Pump(Stream source, Stream destination) {
        byte[] buffer = new byte[16384];
        int read;
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0) {
            destination.Write(buffer, 0, read);
            destination.Flush();
        }
    }

    private static string ReadSetting(Dictionary<string, object> config, string key) {
        object value;
        // Gives null both for a missing key and for a value that is not a string, so a numeric
        // "id" fails validation in Main.
        return config.TryGetValue(key, out value) ? value as string : null;
    }

    /// <summary>
    /// An explicit path skips all discovery: with prefix "FOO", FOO_EXECUTABLE is checked first,
    /// then FOO_APP. Otherwise the search order is the recorded path file, uninstall registry
    /// entries, the per-user Programs folder, and then Program Files.
    /// </summary>
    private static string Find(string id, string name, string prefix) {
        var explicitPath = Environment.GetEnvironmentVariable(prefix + "_EXECUTABLE") ?? Environment.GetEnvironmentVariable(prefix + "_APP");
        var candidates = new List<string>();
        if (!string.IsNullOrEmpty(explicitPath)) {
            candidates.Add(explicitPath);
        } else {
            var userData = Environment.GetEnvironmentVariable(prefix + "_USER_DATA") ??
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), name);
            var recordedPath = Path.Combine(userData, "application-path.txt");
            if (File.Exists(recordedPath)) {
                candidates.Add(File.ReadAllText(recordedPath, Encoding.UTF8).Trim());
            }

            // Uninstall registration covers user, machine, x64 and WOW64 installs.
            foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine }) {
                foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 }) {
                    using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                    using (var uninstall = baseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall")) {
                        if (uninstall == null) continue;
                        foreach (var subkeyName in uninstall.GetSubKeyNames()) {
                            using (var subkey = uninstall.OpenSubKey(subkeyName)) {
                                if (subkey == null) continue;
                                var displayName = subkey.GetValue("DisplayName") as string;
                                var displayVersion = subkey.GetValue("DisplayVersion") as string;
                                // Accepts an exact name or the name followed by the version. For
                                // example, name "App" with DisplayVersion "1.2" accepts "App" or
                                // "App 1.2".
                                if (displayName != name && displayName != name + " " + displayVersion) continue;
                                var installLocation = subkey.GetValue("InstallLocation") as string;
                                if (!string.IsNullOrEmpty(installLocation)) {
                                    candidates.Add(Path.Combine(installLocation, name + ".exe"));
                                }
                                var uninstallString = subkey.GetValue("UninstallString") as string ?? "";
                                // Takes only a quoted .exe path at the start of the uninstall
                                // command and looks for the app executable in that uninstaller's
                                // directory. Unquoted commands add no candidate.
                                var uninstallerMatch = Regex.Match(uninstallString, "^\"([^\"\r\n]+\\.exe)\"", RegexOptions.IgnoreCase);
                                if (uninstallerMatch.Success) {
                                    candidates.Add(Path.Combine(Path.GetDirectoryName(uninstallerMatch.Groups[1].Value), name + ".exe"));
                                }
                            }
                        }
                    }
                }
            }

            candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", name, name + ".exe"));
            candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), name, name + ".exe"));
        }

        foreach (var candidate in candidates) {
            // A candidate counts only if the server script also sits under resources\mcp beside
            // it. This applies to an explicit path too, so an executable without the script is
            // rejected. Duplicate candidates only repeat the check.
            if (File.Exists(candidate) && File.Exists(Path.Combine(Path.GetDirectoryName(candidate), "resources", "mcp", id + "-mcp.mjs"))) {
                return Path.GetFullPath(candidate);
            }
        }
        throw new Exception(name + " 설치 위치를 찾지 못했습니다. Tools Manager에서 실행파일을 선택하거나 앱을 한 번 열어주세요.");
    }

    private static int Main() {
        Console.OutputEncoding = new UTF8Encoding(false);
        try {
            // connection.json is expected one directory above the launcher's own base directory.
            var pluginData = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
            var config = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                File.ReadAllText(Path.Combine(pluginData, "connection.json"), Encoding.UTF8));
            var id = ReadSetting(config, "id");
            var name = ReadSetting(config, "name");
            var envPrefix = ReadSetting(config, "env");
            // The id must start with a lowercase letter and have at least two characters. The name
            // must be a valid file name because it becomes folder and .exe names. The prefix must
            // be uppercase because it forms environment variable names.
            if (id == null || !Regex.IsMatch(id, "^[a-z][a-z0-9-]+$")
                || name == null || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || envPrefix == null || !Regex.IsMatch(envPrefix, "^[A-Z][A-Z0-9_]+$")) {
                throw new Exception("플러그인 연결 정보가 올바르지 않습니다.");
            }

            var executable = Find(id, name, envPrefix);
            var server = Path.Combine(Path.GetDirectoryName(executable), "resources", "mcp", id + "-mcp.mjs");
            // The script path is quoted so that a path with spaces stays one argument.
            var startInfo = new ProcessStartInfo(executable, "\"" + server + "\"") {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            // ELECTRON_RUN_AS_NODE=1 makes the Electron binary run the script as Node rather than
            // start the app. The resolved executable path is also passed to the child under the
            // prefix's _EXECUTABLE variable.
            startInfo.EnvironmentVariables["ELECTRON_RUN_AS_NODE"] = "1";
            startInfo.EnvironmentVariables[envPrefix + "_EXECUTABLE"] = executable;

            using (var child = Process.Start(startInfo)) {
                // This task is never awaited. Closing the child's stdin when our input ends gives
                // the child end of file. IO and disposal errors are ignored because the child may
                // exit and close the pipe first.
                Task.Factory.StartNew(delegate {
                    try {
                        Pump(Console.OpenStandardInput(), child.StandardInput.BaseStream);
                        child.StandardInput.Close();
                    } catch (IOException) {
                    } catch (ObjectDisposedException) {
                    }
                }, TaskCreationOptions.LongRunning);
                var stdoutCopy = Task.Factory.StartNew(delegate { Pump(child.StandardOutput.BaseStream, Console.OpenStandardOutput()); }, TaskCreationOptions.LongRunning);
                var stderrCopy = Task.Factory.StartNew(delegate { Pump(child.StandardError.BaseStream, Console.OpenStandardError()); }, TaskCreationOptions.LongRunning);
                // Both output copies must finish after the child exits, so no trailing output is
                // lost before the exit code is returned.
                child.WaitForExit();
                Task.WaitAll(stdoutCopy, stderrCopy);
                return child.ExitCode;
            }
        } catch (Exception error) {
            Console.Error.WriteLine(error.Message);
            return 1;
        }
    }
}
