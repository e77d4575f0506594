/*
 * Rewrites references to configured members so they point at a replacement member, filling in the
 * steps that MemberReferenceReplacerBase calls. Candidate configurations are first narrowed by
 * member-name hash, and FindMatch then picks the configuration for the resolved member. A
 * non-trivial replacement computes a source range, builds a qualified replacement name and records
 * the edit in UpdateCollector. The replacement text is the target type, qualified as the file's
 * usings and semantic model require, followed by the member name.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using APIUpdater.Framework;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core.Replacements;
using APIUpdater.Framework.Data;
using APIUpdater.Framework.Util;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using CSharpUpdater.Extensions;

namespace CSharpUpdater.Steps
{
    class MemberReferenceReplacer : MemberReferenceReplacerBase<MemberReferenceReplacementConfig>
    {
        public MemberReferenceReplacer(CSharpUpdaterContext context) : base(context)
        {  
        }

        protected override MemberReferenceReplacementConfig ConfigFor(IEnumerable<MemberReferenceReplacementConfig> candidates, MemberReferenceSpec member)
        {
            return candidates.FindMatch(member);
        }

        protected override IEnumerable<MemberReferenceReplacementConfig> CandidateConfigurationsMatchingMemberName(string name)
        {
            // Equal hash codes only narrow the candidates, since different names can share a hash,
            // so the real match is left to ConfigFor.
            var nameHashcode = name.GetHashCode();
            return Configuration.MemberReferencesToReplace.Where(mrr => mrr.Source.MemberName.GetHashCode() == nameHashcode);
        }

        protected override void ApplyNonTrivialReplacement(SimpleNameSyntax node, SymbolInfo resolved, MemberReferenceReplacementConfig config)
        {
            var replacementRange = ReplacementRangeFor(resolved.Symbol, node, config);
            var semanticModel = GetSemanticModel(node.SyntaxTree);
            var replacementName = ReplacementFullyQualifiedNameFor(resolved.Symbol, config, semanticModel);
            UpdateCollector.Replace(replacementRange, replacementName);

            // A configuration can demand another update round, for example when its output needs
            // further rewriting.
            RequiresAnotherPass |= config.ForceUpdateRound;
        }


        private static SourceRange ReplacementRangeFor(ISymbol resolved, SimpleNameSyntax nodeToReplace ,MemberReferenceReplacementConfig replacement)
        {
            // For example, a call `GetValue()` whose target is a property must lose its argument
            // list too, so the whole invocation is replaced.
            var invocationExpressionGettingPropertyAsMethod = resolved.Kind == SymbolKind.Method && !replacement.Target.IsMethod;
            if (invocationExpressionGettingPropertyAsMethod)
            {
                // to replace a method invocation with a non-method member we have to replace its whole invocation
                var invocation = nodeToReplace.Ancestors(true).OfType<InvocationExpressionSyntax>().First();
                return invocation.AsSourceRange();

            } 
            else
            {
                // use the name identifier for namespaced properties (generic names would also always get replaced in full even if parts were untouched).
                // for everythign else (non-namespaced) go with full property name because we cannot know whether local property invocation was intended
                var nodeToReplaceLocation = nodeToReplace is GenericNameSyntax
                    ? nodeToReplace.Identifier.GetLocation().GetLineSpan()
                    : nodeToReplace.GetLocation().GetLineSpan();

                // Starting at the parent covers any qualifier, so for `A.B.Name` the qualified
                // replacement overwrites `A.B.` as well as the name.
                var nonGenericStart = nodeToReplace.Parent.GetLocation().GetLineSpan().StartLinePosition.AsSourcePosition();

                // offset one column to cover the last character too (exclusive)
                var nonGenericEnd = nodeToReplaceLocation.EndLinePosition.AsSourcePositionOffsetedByOne(); 

                return new SourceRange(nonGenericStart, nonGenericEnd);
            }
        }

        private string ReplacementFullyQualifiedNameFor(ISymbol resolved, MemberReferenceReplacementConfig replacement, SemanticModel semanticModel)
        {
            // A wildcard target member name keeps the resolved member's own name.
            var memberName = replacement.Target.MemberName.NonWildcardOrDefault(resolved.Name);
            var qualifiedType = replacement.Target.DeclaringType.TypeQualifiedName.ILToSourceCodeName().QualifyAsRequired(replacement.Target.DeclaringType.DeclaredNamespace, Usings, semanticModel, false);
            return qualifiedType + "." + memberName;
        }
    }
}
