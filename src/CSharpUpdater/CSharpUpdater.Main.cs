/*
 * Starts the C# updater by passing the command-line arguments and a factory for CSharpUpdater
 * instances to ExecuteUpdater.
 */
using System;
using System.IO;
using System.Collections.Immutable;
using CSharpUpdater.Steps;

namespace CSharpUpdater
{
    public partial class CSharpUpdater
    {
        public static int Main(string[] args)
        {
            return ExecuteUpdater(args, (configuration, forceUpdate, logger) => new CSharpUpdater(configuration, forceUpdate, logger));
        }
    }
}
