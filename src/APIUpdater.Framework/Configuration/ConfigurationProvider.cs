/*
 * Reads a configuration file of update rules into eight lists, one for each kind of rule. The
 * constructor goes through the file line by line, strips the comment and a trailing
 * ForceUpdateRound, and hands the remaining words to Add. Add checks the word count and the arrow,
 * picks the list by the first word and builds the specs with ParseType and ParseMember. A format,
 * argument or overflow failure anywhere in that path becomes one FormatException that names the
 * file and the line. The lists are filled only during construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace APIUpdater.Framework.Configuration
{
    /// <summary>
    /// The updates a configuration file lists, one a line: a kind, its source, "->" and its target where the kind has one,
    /// optionally followed by ForceUpdateRound. '#' starts a comment.
    /// </summary>
    public class ConfigurationProvider
    {
        public ConfigurationProvider(string configurationFile)
        {
            // The count is 1-based and includes blank and comment-only lines, so a message points
            // at the line as it stands in the file.
            var lineNumber = 0;
            // The lines are read one at a time. An IOException from reading is not one of the
            // caught types, so it reaches the caller unchanged.
            foreach (var line in File.ReadLines(configurationFile))
            {
                lineNumber++;
                // Cutting at the first '#' drops the comment. Splitting on null separators splits
                // on any whitespace, and RemoveEmptyEntries drops the gaps, so "TypesToReplace
                // A.B -> C.D # x" gives four words.
                var words = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (words.Count == 0)
                    continue;

                // The flag counts only as the last word; anywhere else it stays in the list and
                // spoils the word count. A line holding only the flag leaves an empty list, so
                // words[0] in Add throws ArgumentOutOfRangeException, an ArgumentException, and
                // that is reported like any other bad line.
                var forceUpdateRound = words.Last() == "ForceUpdateRound";
                if (forceUpdateRound)
                    words.RemoveAt(words.Count - 1);

                try
                {
                    Add(words, forceUpdateRound);
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
                {
                    // The inner exception is dropped; the message keeps only the file, the line
                    // number and the trimmed line text.
                    throw new FormatException($"{configurationFile}:{lineNumber}: cannot read '{line.Trim()}'");
                }
            }
        }

        /// <summary>
        /// Each list keeps file order, and duplicate rules are all kept.
        /// </summary>
        public IList<MoveToNamespaceConfig> MoveToNamespace { get; } = new List<MoveToNamespaceConfig>();

        public IList<TypeReferenceUpdateConfig> TypesToReplace { get; } = new List<TypeReferenceUpdateConfig>();

        public IList<MemberReferenceReplacementConfig> MemberReferencesToReplace { get; } = new List<MemberReferenceReplacementConfig>();

        public IList<MethodRetargetConfig> MethodRetargets { get; } = new List<MethodRetargetConfig>();

        public IList<PropertyReplacementConfig> PropertiesToReplace { get; } = new List<PropertyReplacementConfig>();

        public IList<StringBasedMethodReplacerConfig> StringBasedMethodsToReplace { get; } = new List<StringBasedMethodReplacerConfig>();

        public IList<MemberReferenceRemovalConfig> MemberReferencesToRemove { get; } = new List<MemberReferenceRemovalConfig>();

        public IList<MethodSignatureChangeConfig> MethodSignatureChanges { get; } = new List<MethodSignatureChangeConfig>();

        private void Add(IList<string> words, bool forceUpdateRound)
        {
            var kind = words[0];
            // Only these two kinds name a source alone; every other kind needs "source -> target".
            var hasTarget = kind != "StringBasedMethodsToReplace" && kind != "MemberReferencesToRemove";
            // Expected counts: MethodRetargets needs 5 words (source -> target index), the other
            // kinds with a target need 4, and the two source-only kinds need 2. An unknown kind
            // counts as having a target, so with four words and an arrow it passes this check and
            // is then rejected by the default case.
            if (words.Count != (kind == "MethodRetargets" ? 5 : hasTarget ? 4 : 2) || (hasTarget && words[2] != "->"))
                throw new FormatException();

            switch (kind)
            {
                case "MoveToNamespace":
                    // The target namespace is kept as raw text, not parsed.
                    MoveToNamespace.Add(new MoveToNamespaceConfig { Source = ParseType(words[1]), Target = words[3], ForceUpdateRound = forceUpdateRound });
                    break;
                case "TypesToReplace":
                    TypesToReplace.Add(new TypeReferenceUpdateConfig { Source = ParseType(words[1]), Target = ParseType(words[3]), ForceUpdateRound = forceUpdateRound });
                    break;
                case "MemberReferencesToReplace":
                    MemberReferencesToReplace.Add(new MemberReferenceReplacementConfig { Source = ParseMember(words[1]), Target = ParseMember(words[3]), ForceUpdateRound = forceUpdateRound });
                    break;
                case "MethodRetargets":
                    // The fifth word is the index. A FormatException or OverflowException from
                    // int.Parse becomes the line error.
                    MethodRetargets.Add(new MethodRetargetConfig { Source = ParseMember(words[1]), Target = ParseMember(words[3]), ArgumentToReplace = int.Parse(words[4]), ForceUpdateRound = forceUpdateRound });
                    break;
                case "PropertiesToReplace":
                    PropertiesToReplace.Add(new PropertyReplacementConfig { Source = ParseMember(words[1]), PropertyType = words[3], ForceUpdateRound = forceUpdateRound });
                    break;
                case "StringBasedMethodsToReplace":
                    StringBasedMethodsToReplace.Add(new StringBasedMethodReplacerConfig { Source = ParseMember(words[1]), ForceUpdateRound = forceUpdateRound });
                    break;
                case "MemberReferencesToRemove":
                    MemberReferencesToRemove.Add(new MemberReferenceRemovalConfig { Source = ParseMember(words[1]), ForceUpdateRound = forceUpdateRound });
                    break;
                case "MethodSignatureChanges":
                    // The target word is a comma list of argument indexes, so "0,2" gives [0, 2].
                    // An empty item, as in "0,,2", makes int.Parse throw.
                    MethodSignatureChanges.Add(new MethodSignatureChangeConfig { Source = ParseMember(words[1]), Removals = words[3].Split(',').Select(int.Parse).ToList(), ForceUpdateRound = forceUpdateRound });
                    break;
                default:
                    throw new FormatException();
            }
        }

        /// <summary>
        /// Namespace.Name, Namespace.Outer/Inner for a nested type, with [] for an array and &amp; for a ref; * for any type.
        /// </summary>
        private static TypeReferenceSpec ParseType(string text)
        {
            // The suffixes come off in a fixed order, "&" and then "[]", so "A.B[]&" gives a ref
            // to an array.
            var isRef = text.EndsWith("&");
            if (isRef)
                text = text.Substring(0, text.Length - 1);
            var isArray = text.EndsWith("[]");
            if (isArray)
                text = text.Substring(0, text.Length - 2);
            // Rejects an empty text and an empty part anywhere, such as "A..B", ".B" or "A/". "*"
            // passes as a name with no namespace.
            if (text.Split('.', '/').Any(string.IsNullOrEmpty))
                throw new FormatException();

            // Only the outermost name carries a namespace, split at its last dot:
            // "N.M.Outer/Inner" gives namespace "N.M" and name "Outer", with "Inner" nested in it.
            // Dots after the first '/' stay in the nested name.
            var names = text.Split('/');
            var dot = names[0].LastIndexOf('.');
            // With no dot, dot is -1, so the namespace is null and Substring(0) keeps the whole
            // name.
            var spec = new TypeReferenceSpec(null, dot < 0 ? null : names[0].Substring(0, dot), names[0].Substring(dot + 1));
            // Each nested name wraps the spec built so far as its declaring type, so the spec
            // returned is the innermost type.
            foreach (var nestedName in names.Skip(1))
                spec = new TypeReferenceSpec(null, null, nestedName) { DeclaringType = spec };

            // The array and ref flags go only on the innermost spec.
            spec.IsArray = isArray;
            spec.IsRef = isRef;
            return spec;
        }

        /// <summary>
        /// Type::Name for a field, property or event; Type::Name(Type,Type) for a method, () for none, (*) for any parameters.
        /// </summary>
        private static MemberReferenceSpec ParseMember(string text)
        {
            // Without "::" this is -1, and Substring then throws ArgumentOutOfRangeException,
            // which the constructor reports as a bad line.
            var separator = text.IndexOf("::", StringComparison.Ordinal);
            var declaringType = ParseType(text.Substring(0, separator));
            var name = text.Substring(separator + 2);
            var open = name.IndexOf('(');
            // Rejects an empty member name, a '(' in first place and a parameter list that is not
            // closed by ')' at the very end.
            if (name.Length == 0 || open == 0 || (open > 0 && !name.EndsWith(")")))
                throw new FormatException();
            // A name without a parenthesis is a field, property or event, and its parameter types
            // stay null.
            if (open < 0)
                return new MemberReferenceSpec(declaringType, name, null, false);

            // This is the text between the parentheses; for "T::M(A.B,C.D)" it is "A.B,C.D".
            var parameters = name.Substring(open + 1, name.Length - open - 2);
            // "*" leaves the parameter types null, which matches any parameters; "()" gives an
            // empty array, which matches only a member with none. The return type is never parsed
            // and stays null.
            var parameterTypes = parameters == "*" ? null : parameters.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(ParseType).ToArray();
            return new MemberReferenceSpec(declaringType, name.Substring(0, open), null, true, parameterTypes);
        }
    }
}
