/*
 * Runs the updater's Main in-process inside a fresh temporary folder. Command writes the given
 * files there, redirects standard output and error into string writers, and makes the folder
 * current before calling Main. It then reads every given file back into a Run, restores the
 * console and folder, and deletes the folder. Start builds the configuration and response file
 * around the scripts, and Update is the single-script shortcut.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

// The runs change the current folder and the console: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CSharpUpdater.Tests
{
    public class Run
    {
        public int ExitCode;
        public string Output;
        public string Log;
        public Dictionary<string, string> Files;

        public string Text
        {
            // The script under test is named M.cs by convention; the indexer throws when no such
            // file was given.
            get { return Files["M.cs"]; }
        }
    }

    /// <summary>
    /// Runs the program's command line in a new temporary folder, on scripts and a configuration written there.
    /// </summary>
    public static class Updater
    {
        /// <summary>
        /// Four folders above the test binaries; the example folder is read from there.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

        /// <summary>
        /// The script M.cs updated with the configuration (-force unless told otherwise).
        /// </summary>
        public static Run Update(string configuration, string script, bool force = true, string options = "")
        {
            return Start(configuration, options, force, ("M.cs", script));
        }

        public static Run Start(string configuration, string options, bool force, params (string Name, string Text)[] scripts)
        {
            // The runtime directory is joined to file names directly, so it must end in a
            // separator. The response file references UnityEngine.dll beside the test binaries and
            // two runtime assemblies, then appends the options and every script name.
            var runtime = RuntimeEnvironment.GetRuntimeDirectory();
            // Duplicate script names make ToDictionary throw. A script named updates.txt or
            // build.rsp is overwritten by the indexer entries.
            var files = new Dictionary<string, string>(scripts.ToDictionary(s => s.Name, s => s.Text))
            {
                ["updates.txt"] = configuration,
                ["build.rsp"] = $"-r:\"{Path.Combine(AppContext.BaseDirectory, "UnityEngine.dll")}\" -r:\"{runtime}System.Runtime.dll\" "
                    + $"-r:\"{runtime}System.Private.CoreLib.dll\" {options} {string.Join(" ", scripts.Select(s => s.Name))}"
            };
            return Command(files, force ? new[] { "updates.txt", "build.rsp", "-force" } : new[] { "updates.txt", "build.rsp" });
        }

        public static Run Command(Dictionary<string, string> files, params string[] arguments)
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            foreach (var file in files)
                File.WriteAllText(Path.Combine(folder, file.Key), file.Value);

            var (output, log, currentFolder) = (Console.Out, Console.Error, Directory.GetCurrentDirectory());
            var (newOutput, newLog) = (new StringWriter(), new StringWriter());
            var run = new Run();
            try
            {
                Directory.SetCurrentDirectory(folder);
                Console.SetOut(newOutput);
                Console.SetError(newLog);
                run.ExitCode = CSharpUpdater.Main(arguments);
                run.Output = newOutput.ToString();
                run.Log = newLog.ToString();
                // Only the given keys are read back, so files the program creates are not
                // captured.
                run.Files = files.Keys.ToDictionary(name => name, File.ReadAllText);
            }
            finally
            {
                // Restored even when Main throws; in that case the exception escapes after the
                // folder is deleted.
                Console.SetOut(output);
                Console.SetError(log);
                Directory.SetCurrentDirectory(currentFolder);
                Directory.Delete(folder, true);
            }
            return run;
        }
    }
}
