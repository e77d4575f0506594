using System;
using System.Linq;
using CSharpUpdater.Extensions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core.Replacements;

namespace CSharpUpdater.Steps
{
    /// <summary>
    /// Rewrites identifiers that resolve to a configured deprecated property into a
    /// GetComponent&lt;T&gt;() call.
    /// </summary>
    class DeprecatedGetComponentPropertyShortcutUpdater : UpdaterASTVisitorBase
    {
        public DeprecatedGetComponentPropertyShortcutUpdater(CSharpUpdaterContext updaterContext)
            : base(updaterContext)
        {
        }

        public override void VisitIdentifierName(IdentifierNameSyntax node)
        {
            base.VisitIdentifierName(node);
            ReplacePropertyReferenceIfRequired(node, node);
        }

        void ReplacePropertyReferenceIfRequired(IdentifierNameSyntax thingThatShouldResolveToProperty, SyntaxNode expressionToReplace)
        {
            // Hash equality is only a cheap prefilter before the semantic model is asked;
            // collisions are weeded out by Source.Matches below.
            var hashcode = thingThatShouldResolveToProperty.Identifier.Text.GetHashCode();
            var knownPropertyGetReplacementCandidates = Configuration.PropertiesToReplace
                .Where(pr => pr.Source.MemberName.GetHashCode() == hashcode);

            if (!knownPropertyGetReplacementCandidates.Any())
                return;

            var sm = GetSemanticModel(thingThatShouldResolveToProperty.SyntaxTree);
            var symbol = sm.GetSymbolInfo(thingThatShouldResolveToProperty);

            // Unresolved identifiers and non-property symbols are left untouched.
            if (symbol.Symbol == null || symbol.Symbol.Kind != SymbolKind.Property)
                return;

            var type = GetTypeOf(sm, thingThatShouldResolveToProperty);

            var other = new MemberReferenceSpec(
                symbol.Symbol.ContainingType.AsTypeReferenceSpec(),
                symbol.Symbol.Name,
                type.AsTypeReferenceSpec(),
                false);

            // SingleOrDefault throws if two configured entries match the same property.
            var propertyReplacementEntry =
                knownPropertyGetReplacementCandidates.SingleOrDefault(candidate => candidate.Source.Matches(other));

            if (null == propertyReplacementEntry)
                return;

            var returnType = propertyReplacementEntry.PropertyType.QualifyAsRequired(
                symbol.Symbol.ContainingNamespace.Name, 
                Usings, 
                sm);

            //APIUpdater lines are one-based, Roslyn's are zero based
            var lineSpan = expressionToReplace.GetLocation().GetLineSpan();
            var start = new SourcePosition(lineSpan.StartLinePosition.Line + 1,
                lineSpan.StartLinePosition.Character + 1);
            // Roslyn's end character is zero-based and exclusive, which equals one-based
            // inclusive, so it gets no +1. A zero-based span of 4..10 becomes columns 5..10.
            var end = new SourcePosition(lineSpan.EndLinePosition.Line + 1, lineSpan.EndLinePosition.Character);

            UpdateCollector.Replace(new SourceRange(start, end), $"GetComponent<{returnType}>()");

            RequiresAnotherPass = true;
        }

        ITypeSymbol GetTypeOf(SemanticModel sm, SyntaxNode node)
        {
            var type = sm.GetTypeInfo(node);
            // For array-typed properties the element type is what gets matched.
            if (type.Type is IArrayTypeSymbol arrayType)
                return arrayType.ElementType;
            return type.Type;
        }
    }
}
