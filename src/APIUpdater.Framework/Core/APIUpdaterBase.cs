/*
 * Drives an update run. The static entry point checks the command line, loads the configuration,
 * reads the response file for source paths and compiler options, and reads every source. It then
 * calls Update and writes back each file that Update returns. Update repeats the subclass's single
 * pass for as long as that pass sets RequiresMorePasses and still changes something.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;

namespace APIUpdater.Framework.Core
{
    public abstract class APIUpdaterBase
    {
        protected APIUpdaterBase(ConfigurationProvider configuration)
        {
            Configuration = configuration;
        }

        protected ConfigurationProvider Configuration { get; }

        /// <summary>
        /// Set by a pass whose updates may let further updates apply to the updated text.
        /// </summary>
        protected bool RequiresMorePasses { get; set; }

        /// <summary>
        /// Update treats what a single call returns as the files changed by that pass.
        /// </summary>
        protected abstract IEnumerable<SourceFile> RunUpdater(SourceFile[] inputs, UpdaterParameters parameters);

        /// <summary>
        /// Updates the inputs in place, pass after pass while a pass asks for more, and returns the files that changed.
        /// </summary>
        public IEnumerable<SourceFile> Update(SourceFile[] inputs, UpdaterParameters parameters)
        {
            var changed = new List<SourceFile>();
            List<SourceFile> updated;
            do
            {
                // The flag is reset before each pass, so only the pass just run can ask for
                // another.
                RequiresMorePasses = false;
                // ToList makes the pass run now, and only once, before the loop condition reads
                // RequiresMorePasses.
                updated = RunUpdater(inputs, parameters).ToList();
                // SourceFile has no equality override, so Union drops only repeats of the same
                // object; a file changed in two passes is listed and written once.
                changed = changed.Union(updated).ToList();
            }
            while (RequiresMorePasses && updated.Count > 0);

            return changed;
        }

        /// <summary>
        /// The command line: &lt;configuration file&gt; &lt;response file&gt; [-force]. Writes each updated file back in place
        /// and prints its path; returns 1, with a line saying why, when the arguments or a file can't be read.
        /// </summary>
        public static int ExecuteUpdater(string[] args, Func<ConfigurationProvider, bool, IAPIUpdaterListener, APIUpdaterBase> createUpdater)
        {
            // The run needs two or three arguments, and the third must be exactly "-force"; "a.cfg
            // b.rsp -x" prints the usage line.
            if (args.Length < 2 || args.Length > 3 || (args.Length == 3 && args[2] != "-force"))
            {
                Console.Error.WriteLine("Usage: CSharpUpdater <configuration file> <response file> [-force]");
                return 1;
            }

            try
            {
                var configuration = new ConfigurationProvider(args[0]);
                var sourceFileNames = new List<string>();
                var parameters = ReadResponseFile(args[1], sourceFileNames);
                // Every source is read before any update runs, so one unreadable source stops the
                // run with nothing written.
                var inputs = sourceFileNames.Select(name => new SourceFile(name, File.ReadAllText(name))).ToArray();

                var updater = createUpdater(configuration, args.Length == 3, new ConsoleListener());
                // Files are written one by one, so a write failure partway through leaves the
                // earlier files already written and returns 1.
                foreach (var file in updater.Update(inputs, parameters))
                {
                    File.WriteAllText(file.FileName, file.Contents);
                    Console.WriteLine(file.FileName);
                }

                return 0;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is FormatException)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        private static UpdaterParameters ReadResponseFile(string responseFile, IList<string> sourceFileNames)
        {
            var parameters = new UpdaterParameters();
            // A token is a run of non-space characters whose quoted parts may hold spaces; the
            // quotes are then removed, so "\"My Dir/A.cs\" -d:X" gives "My Dir/A.cs" and "-d:X".
            var tokens = Regex.Matches(File.ReadAllText(responseFile), "(?:\"[^\"]*\"|[^\\s\"])+").Cast<Match>().Select(m => m.Value.Replace("\"", ""));
            foreach (var token in tokens)
            {
                // A token that does not start with '-' is a source path.
                if (!token.StartsWith("-"))
                {
                    sourceFileNames.Add(token);
                    continue;
                }

                // The name runs from after '-' up to the first colon, and the value is everything
                // after it: "-out:Lib.dll" gives "out" and "Lib.dll". With no colon the value is
                // empty.
                var colon = token.IndexOf(':');
                var name = colon < 0 ? token.Substring(1) : token.Substring(1, colon - 1);
                var value = colon < 0 ? string.Empty : token.Substring(colon + 1);
                switch (name)
                {
                    case "r":
                    case "reference":
                        // "-r:Alias=path.dll" gives the path with one alias. With no '=', equals
                        // is -1, so Substring(0) keeps the whole value as the path and the aliases
                        // are null.
                        var equals = value.IndexOf('=');
                        parameters.References.Add(new AssemblyReference(value.Substring(equals + 1), equals < 0 ? null : new[] { value.Substring(0, equals) }));
                        break;
                    case "d":
                    case "define":
                        // "-d:A;B,C" adds A, B and C; duplicate symbols are kept.
                        foreach (var symbol in value.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                            parameters.Defines.Add(symbol);
                        break;
                    case "out":
                        parameters.OutputAssemblyPath = value;
                        break;
                    default:
                        // "-unsafe+" is stored as "unsafe" with the value "+". A later option of
                        // the same name overwrites an earlier one.
                        if (colon < 0 && (name.EndsWith("+") || name.EndsWith("-")))
                        {
                            value = name.Substring(name.Length - 1);
                            name = name.Substring(0, name.Length - 1);
                        }
                        parameters.Features[name] = value;
                        break;
                }
            }

            return parameters;
        }
    }
}
