/*
 * Parses C# source files into syntax trees, compiles them against the given assembly references,
 * and runs a configuration-driven pipeline of syntax visitors over each tree. The visitors share a
 * per-tree context whose collector gathers text replacements, which are then applied to that
 * tree's text. Unless updates are forced, only files with non-hidden compiler diagnostics are
 * visited. Compiler errors are logged once at compilation time, with a separate report for
 * obsolete members declared in the same project. Helper types map line and column positions to
 * text offsets and decide when a type name needs its namespace prefix.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Core.Replacements;
using APIUpdater.Framework.Log;
using CSharpUpdater.Steps;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using Document = APIUpdater.Framework.Core.Replacements.Document;

namespace CSharpUpdater
{
    public partial class CSharpUpdater : APIUpdaterBase
    {
        /// <summary>
        /// When false, only files that produced diagnostics are visited; when true, every syntax
        /// tree goes through the pipeline.
        /// </summary>
        private bool forceUpdate;
        readonly IAPIUpdaterListener logger;

        public CSharpUpdater(ConfigurationProvider configurationProvider, bool forceUpdate, IAPIUpdaterListener logger)
            : base(configurationProvider)
        {
            this.forceUpdate = forceUpdate;
            this.logger = logger;
        }

        /// <summary>
        /// Returns only the inputs whose collector received at least one replacement, with their
        /// Contents overwritten in place. RequiresMorePasses is set if any visitor asked for
        /// another pass.
        /// </summary>
        protected override IEnumerable<SourceFile> RunUpdater(SourceFile[] inputs, UpdaterParameters parameters)
        {
            var updatedFiles = new List<SourceFile>();
            // The lookup when writing results relies on the compilation yielding the same tree
            // objects that were passed in, so the dictionary key still matches.
            var sourceFilesToSyntaxTrees = ParseSyntaxTrees(inputs, parameters);
            var compilationUnit = CreateCSharpCompilationFrom(sourceFilesToSyntaxTrees.Keys, parameters, logger);

            ISet<string> fileNamesWithDiagnostics = null;

            // Files are matched by file name only, not by full path, so two files with the same
            // name in different folders are both visited if either has a diagnostic.
            if (!forceUpdate)
                fileNamesWithDiagnostics = new SortedSet<string>(compilationUnit.GetDiagnostics().Where(d => d.Location.IsInSource && d.Severity != DiagnosticSeverity.Hidden).Select(d => System.IO.Path.GetFileName(d.Location.SourceTree.FilePath)));

            foreach (var syntaxTree in compilationUnit.SyntaxTrees)
            {
                if (fileNamesWithDiagnostics != null && !fileNamesWithDiagnostics.Contains(Path.GetFileName(syntaxTree.FilePath)))
                    continue;

                // A fresh context per tree keeps each collector limited to that tree's
                // replacements and resets the failed state for every file.
                var updateContext = new CSharpUpdaterContext(compilationUnit, Configuration, logger);
                var pipeline = BuildPipeline(updateContext);

                foreach (var updater in pipeline)
                {
                    // Every visitor walks the original, unmodified root; replacements accumulate
                    // in the collector rather than changing the tree between steps.
                    updater.Visit(syntaxTree.GetRoot());
                    RequiresMorePasses |= updater.RequiresAnotherPass;

                    // A failure stops the remaining visitors for this file, but replacements
                    // already collected are still applied below.
                    if (updateContext.State == APIUpdaterState.Failed)
                        break;
                }

                if (updateContext.Collector.Count == 0)
                    continue;

                // Replacements are applied to the tree's original text, and the result becomes the
                // new contents of the matching input file.
                sourceFilesToSyntaxTrees[syntaxTree].Contents = updateContext.Collector.ApplyOn(new RoslynCSharpDocument(syntaxTree.ToString()));
                updatedFiles.Add(sourceFilesToSyntaxTrees[syntaxTree]);
            }

            return updatedFiles;
        }

        /// <summary>
        /// Builds a library compilation with unsafe code off by default. An "unsafe" feature value
        /// of "+", or a null or blank value, enables it; any other value, such as "-", keeps it
        /// disabled.
        /// </summary>
        private CSharpCompilation CreateCSharpCompilationFrom(IEnumerable<SyntaxTree> trees, UpdaterParameters parameters, IAPIUpdaterListener logger)
        {
            var unsafeCodeOption = new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, allowUnsafe: false);
            if (parameters.Features.ContainsKey("unsafe"))
            {
                var setting = parameters.Features["unsafe"];
                unsafeCodeOption = unsafeCodeOption.WithAllowUnsafe(setting == "+" || string.IsNullOrWhiteSpace(setting));
            }

            // The assembly name is the output path without its extension, so "out/Foo.dll" becomes
            // "Foo".
            var compilation = CSharpCompilation.Create(
                System.IO.Path.GetFileNameWithoutExtension(parameters.OutputAssemblyPath),
                trees,
                AssemblyReferencesFrom(parameters.References),
                unsafeCodeOption);

            ReportCompilerErrors(compilation, logger);
            return compilation;
        }

        /// <summary>
        /// Parses with C# 7.3, parsed documentation comments and the given preprocessor symbols.
        /// Parsing runs in parallel into an array slot per index, which keeps input order. The
        /// dictionary is then filled on a single thread.
        /// </summary>
        private static Dictionary<SyntaxTree, SourceFile> ParseSyntaxTrees(SourceFile[] inputs, UpdaterParameters parameters)
        {
            var options = new CSharpParseOptions(LanguageVersion.CSharp7_3, DocumentationMode.Parse, SourceCodeKind.Regular, parameters.Defines);
            var syntaxTress = new SyntaxTree[inputs.Length];

            Parallel.For(0, inputs.Length, index =>
            {
                syntaxTress[index] = SyntaxFactory.ParseSyntaxTree(inputs[index].Contents, options, inputs[index].FileName);
            });

            var sourceFilesToSyntaxTrees = new Dictionary<SyntaxTree, SourceFile>(inputs.Length);

            for (var i = 0; i < inputs.Length; i++)
                sourceFilesToSyntaxTrees[syntaxTress[i]] = inputs[i];

            return sourceFilesToSyntaxTrees;
        }

        /// <summary>
        /// Errors whose message contains the upgradable marker go to the unsupported-usage report.
        /// Of the rest, only Error-severity diagnostics are logged, and at warning level; other
        /// warnings and infos are not logged here.
        /// </summary>
        private static void ReportCompilerErrors(CSharpCompilation compilationUnit, IAPIUpdaterListener logger)
        {
            var allErrors = compilationUnit.GetDiagnostics();
            // This query is lazy and is enumerated again by the report and by Except.
            var upgradableErrors = allErrors.Where(err => err.GetMessage().Contains("(UnityUpgradable)"));

            ReportUnsupportedUsage(compilationUnit, logger, upgradableErrors);

            var anyTrulyUnexpectedError = allErrors.Except(upgradableErrors).Where(err => err.Severity == DiagnosticSeverity.Error);

            if (!anyTrulyUnexpectedError.Any())
                return;

            foreach (var unexpected in anyTrulyUnexpectedError)
            {
                logger.Log(LogLevel.Warning, "{0}", unexpected);
            }
        }

        /// <summary>
        /// For each CS0619 diagnostic among the upgradable errors, reads the non-public Arguments
        /// property by reflection and takes its single symbol argument. SingleOrDefault throws on
        /// more than one symbol. That exception, like any other, is caught here, logged as a
        /// warning, and ends categorization of the remaining diagnostics.
        /// </summary>
        private static void ReportUnsupportedUsage(CSharpCompilation compilationUnit, IAPIUpdaterListener logger, IEnumerable<Diagnostic> upgradableErrors)
        {
            //try to categorize the upgradable errors being emited and output a log
            try
            {
                var obsoleteTypeMemberUsedHashCode = "CS0619".GetHashCode();
                foreach (var err in upgradableErrors.Where(err => err.Id.GetHashCode() == obsoleteTypeMemberUsedHashCode))
                {
                    var args = err.GetType().GetProperty("Arguments", BindingFlags.NonPublic | BindingFlags.Instance);
                    var symbols = ((IReadOnlyCollection<object>)args.GetValue(err)).OfType<ISymbol>();
                    var symbolUsedFromSameCompilationUnit = symbols.SingleOrDefault();
                    if (null == symbolUsedFromSameCompilationUnit)
                        continue;

                    // Finds a compilation tree whose path matches one of the symbol's declaration
                    // locations. Symbols from referenced assemblies have no source tree, so they
                    // are skipped.
                    var syntaxTree = compilationUnit.SyntaxTrees
                        .FirstOrDefault(st => symbolUsedFromSameCompilationUnit.Locations.Select(l => l?.SourceTree?.FilePath).Contains(st.FilePath));

                    if (null == syntaxTree)
                        continue;

                    logger.Log(LogLevel.Info,
$"'{err.Location.SourceTree.FilePath}' uses obsolete type/member '{symbolUsedFromSameCompilationUnit.Name}' (declared in '{syntaxTree.FilePath}') from the same project; this is not supported and will lead to ApiUpdater recursion errors. Please, change this manually.");
                }
            }
            catch (Exception e)
            {
                logger.Log(LogLevel.Warning, $"Error while categorizing compilation errors: {e}");
                return;
            }
        }

        /// <summary>
        /// Each reference is loaded from its file path as an assembly image; null aliases become an
        /// empty alias list.
        /// </summary>
        private IEnumerable<MetadataReference> AssemblyReferencesFrom(IEnumerable<AssemblyReference> references)
        {
            return references.Select(@ref => MetadataReference.CreateFromFile(
                @ref.AssemblyPath,
                new MetadataReferenceProperties(MetadataImageKind.Assembly,
                    @ref.Aliases == null ? ImmutableArray<string>.Empty : ImmutableArray.ToImmutableArray(@ref.Aliases))));
        }

        /// <summary>
        /// Visitors are yielded lazily in this fixed order, and each one is included only when its
        /// configuration list is non-empty. All of them share the same context and collector.
        /// </summary>
        private IEnumerable<UpdaterASTVisitorBase> BuildPipeline(CSharpUpdaterContext updateContext)
        {
            if (Configuration.MoveToNamespace.Any())
                yield return new NamespaceChanger(updateContext);

            if (Configuration.MethodRetargets.Any())
                yield return new MethodRetargeter(updateContext);

            if (Configuration.MemberReferencesToReplace.Any())
                yield return new MemberReferenceReplacer(updateContext);

            if (Configuration.TypesToReplace.Any())
                yield return new TypeReferenceReplacer(updateContext);

            if (Configuration.PropertiesToReplace.Any())
                yield return new DeprecatedGetComponentPropertyShortcutUpdater(updateContext);

            if (Configuration.StringBasedMethodsToReplace.Any())
                yield return new StringBasedAddComponentReplacer(updateContext);

            if (Configuration.MemberReferencesToRemove.Any())
                yield return new MemberReferenceRemover(updateContext);

            if (Configuration.MethodSignatureChanges.Any())
                yield return new MethodSignatureChanger(updateContext);
        }
    }

    /// <summary>
    /// Bundles the compilation, the listener and a fresh replacement collector; one instance is
    /// created per syntax tree.
    /// </summary>
    public class CSharpUpdaterContext : APIUpdaterContext
    {
        public CSharpUpdaterContext(CSharpCompilation compilation, ConfigurationProvider configuration, IAPIUpdaterListener logger) : base(configuration)
        {
            Compilation = compilation;
            Listener = logger;
            Collector = new ReplacementCollector(logger);
        }

        public ReplacementCollector Collector { get; private set; }

        public CSharpCompilation Compilation { get; private set; }
    }

    /// <summary>
    /// Stores every update in a single list whatever the update id, so Count is the total number of
    /// replacements for the tree.
    /// </summary>
    public class ReplacementCollector : UpdateCollectorBase<object>
    {
        private readonly IList<SourceUpdate> _replacements = new List<SourceUpdate>();

        public ReplacementCollector(IAPIUpdaterListener logger) : base(logger)
        {
        }

        public int Count
        {
            get
            {
                return _replacements.Count;
            }
        }

        protected override IList<SourceUpdate> UpdatesFor(object updateId)
        {
            return _replacements;
        }
    }

    /// <summary>
    /// A read-only document over a fixed string, used as the target for applying collected
    /// replacements.
    /// </summary>
    class RoslynCSharpDocument : Document
    {
        private readonly string _text;

        public RoslynCSharpDocument(string text)
        {
            _text = text;
        }

        public override string Text => _text;

        public override int GetOffset(int targetLine, int targetColumn, bool mayFail)
        {
            int line = 1, column = 1, index = 0;
            while (index < _text.Length)
            {
                var c = _text[index];

                // The check happens before the character is consumed, so the returned index is
                // that of the character at the target position; a position just past the last
                // character is never matched.
                if (line == targetLine && column == targetColumn)
                {
                    return index;
                }

                index++;

                //java/c# style
                var newLine = c == '\n';
                //old-style mac
                newLine |= (c == '\r' && index < _text.Length && _text[index] != '\n');

                if (newLine)
                {
                    line++;
                    column = 1;
                }
                //windows-style
                else if (c != '\r')
                {
                    column++;
                }
            }

            // The assert only fires in debug builds, and only when mayFail is false; otherwise the
            // caller gets -1.
            System.Diagnostics.Debug.Assert(mayFail, $"Unexpected failure to map offset for ({line}, {column}). Buffer size = {_text.Length}" );
            return -1;
        }
    }

    public static class StringExtensions
    {
        /// <summary>
        /// A blank namespace returns the name unchanged. A namespace not in scope, or a forced
        /// qualification, yields "ns.Name". An in-scope namespace is still prefixed when a clash is
        /// found. For example, "Foo" with namespace "A.B" in scope gives "Foo", unless the file
        /// declares a type named Foo, in which case it gives "A.B.Foo".
        /// </summary>
        public static string QualifyAsRequired(this string unqualifiedTypeName, string @namespace, ISet<string> namespacesInScope, SemanticModel model, bool mustFullyQualify = false)
        {
            if(string.IsNullOrWhiteSpace(@namespace))
                return unqualifiedTypeName;
            if (!namespacesInScope.Contains(@namespace) || mustFullyQualify)
                return @namespace + "." + unqualifiedTypeName;

            if (HasNameClashWith(model, namespacesInScope, @namespace, unqualifiedTypeName))
                return @namespace + "." + unqualifiedTypeName;
            
            return unqualifiedTypeName;
        }

        /// <summary>
        /// Checks every class, struct, interface and enum declaration in the model's tree, passing
        /// an empty string as each declaration's namespace.
        /// </summary>
        private static bool HasNameClashWith(SemanticModel model, ISet<string> namespacesInScope, string @namespace, string unqualifiedTypeName)
        {
            return model.SyntaxTree.GetCompilationUnitRoot()
                .DescendantNodes()
                .OfType<BaseTypeDeclarationSyntax>()
                .Any(node => NameClashChecker(node.Identifier.ToString(), "", @namespace, unqualifiedTypeName,
                    namespacesInScope));
        }

        /// <summary>
        /// A clash needs equal simple names, differing namespaces, and an actual namespace that is
        /// either in scope or blank.
        /// </summary>
        private static bool NameClashChecker(string actualSimpleName, string actualNamespace, string candidateNamespace,
            string unqualifiedTypeName, ISet<string> namespacesInScope)
        {
            return actualSimpleName == unqualifiedTypeName && actualNamespace != candidateNamespace &&
                   (namespacesInScope.Contains(actualNamespace) || String.IsNullOrWhiteSpace(actualNamespace));
        }
    }
}
