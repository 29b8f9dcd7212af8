using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

// One unattended run of the built program: a folder of its own, the program's data directory in
// it (unless the run wants the user's), and an automation script whose reports land in the folder.
class Run
{
    // The script's helpers: dp, report(name, value) into the run's folder, and exit().
    const string kHelpers = @"
        var dp = chrome.webview.hostObjects.sync.dp;
        function report(aName, aValue) {
            chrome.webview.postMessage({ type: 'write', path: folder + aName,
                text: typeof aValue == 'string' ? aValue : JSON.stringify(aValue) });
        }
        function exit() { chrome.webview.postMessage({ type: 'exit' }); }
        ";

    /// <summary>
    /// From bin/&lt;configuration&gt;/&lt;framework&gt;/, five levels up is the repository root:
    /// out of framework, configuration, bin, the test project and tests.
    /// </summary>
    internal static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
    /// <summary>
    /// The test build's configuration folder, the parent of its output folder, picks the program
    /// build of the same configuration.
    /// </summary>
    internal static readonly string Program = Path.Combine(Root, "src", "Apps", "DiveplannerWindows", "bin",
        new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48", "Diveplanner.exe");

    internal readonly string Folder = NewFolder();
    internal string DataDirectory => Folder + "data";
    internal string Script => Folder + "automation.js";
    readonly Process process;
    readonly Task<string> output;

    internal Run(string aScript, string[] someArguments = null, Dictionary<string, string> anEnvironment = null, bool ownData = true)
    {
        // folder comes first so the helpers and the script can use it. JsonSerializer quotes and
        // escapes the path into a valid JavaScript string.
        File.WriteAllText(Script, "var folder = " + JsonSerializer.Serialize(Folder) + ";" + kHelpers + aScript);
        // Without ownData the program keeps its default data directory.
        var anArguments = (ownData ? new[] { "-DiveplannerDataDirectory", DataDirectory } : new string[0])
            .Concat(new[] { "-DiveplannerAutomation", Script }).Concat(someArguments ?? new string[0]);
        // Runs under mono; each argument is wrapped in quotes so paths with spaces stay one
        // argument.
        var aStart = new ProcessStartInfo("mono", string.Join(" ", new[] { Program }.Concat(anArguments).Select(anArgument => "\"" + anArgument + "\"")))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        foreach (var aVariable in anEnvironment ?? new Dictionary<string, string>())
            aStart.EnvironmentVariables[aVariable.Key] = aVariable.Value;
        process = Process.Start(aStart);
        // Reading starts at once so a full output pipe cannot stall the program before it exits.
        output = process.StandardOutput.ReadToEndAsync();
    }

    // A folder of a test's own, for a run or for what a test makes before it.
    internal static string NewFolder() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "DiveplannerTests", Guid.NewGuid().ToString("N"))).FullName + "/";

    // What the program printed, once the script has ended it.
    internal string Wait()
    {
        // One minute; the script goes into the exception to show which run hung.
        if (!process.WaitForExit(60000))
        {
            process.Kill();
            throw new TimeoutException("The program did not exit: " + File.ReadAllText(Script));
        }
        return output.Result;
    }

    /// <summary>
    /// Waits so the output ends and Wait can return it.
    /// </summary>
    internal void Kill()
    {
        process.Kill();
        process.WaitForExit();
    }

    // A report the script wrote; waited for, as the program writes it when it gets to it.
    internal string Read(string aName)
    {
        // Up to 300 tries of 100 ms, 30 s in all; a report still absent then makes ReadAllText
        // throw.
        for (var aTry = 0; !File.Exists(Folder + aName) && aTry < 300; aTry++)
            Thread.Sleep(100);
        return File.ReadAllText(Folder + aName);
    }

    internal JsonElement Json(string aName) => JsonDocument.Parse(Read(aName)).RootElement;

    // An X tool, for what the page cannot see: the window, the clipboard, a dialog.
    internal static string Tool(string aName, string someArguments)
    {
        var aTool = Process.Start(new ProcessStartInfo(aName, someArguments) { UseShellExecute = false, RedirectStandardOutput = true });
        // A window that never shows must not hold the tests up.
        if (!aTool.WaitForExit(60000))
            aTool.Kill();
        // Trim drops the newline the tools end their output with.
        return aTool.StandardOutput.ReadToEnd().Trim();
    }
}
