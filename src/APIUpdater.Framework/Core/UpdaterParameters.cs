using System.Collections.Generic;

namespace APIUpdater.Framework.Core
{
    /// <summary>
    /// What a compiler response file gives the updater: the assemblies the scripts reference, the defined symbols,
    /// the other compiler options (name to value: "", "+", "-" or what follows the colon) and the output assembly.
    /// </summary>
    public class UpdaterParameters
    {
        public IList<AssemblyReference> References { get; } = new List<AssemblyReference>();

        public IList<string> Defines { get; } = new List<string>();

        public IDictionary<string, string> Features { get; } = new Dictionary<string, string>();

        public string OutputAssemblyPath { get; set; }
    }

    public class AssemblyReference
    {
        public AssemblyReference(string assemblyPath, IEnumerable<string> aliases)
        {
            AssemblyPath = assemblyPath;
            Aliases = aliases;
        }

        public string AssemblyPath { get; }

        public IEnumerable<string> Aliases { get; }
    }
}
