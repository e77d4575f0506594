/*
 * Rewrites references to types that the configuration marks for replacement. Identifier, qualified
 * and generic names are bound through the semantic model. When a name denotes a named type
 * matching a configured source, its text is replaced by the target name, qualified as the usings
 * require and fully qualified inside using directives. Attributes are handled separately because
 * their names bind to a constructor, and the Attribute suffix follows the original spelling.
 */
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core.Replacements;
using APIUpdater.Framework.Util;
using CSharpUpdater.Extensions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System.Collections.Generic;
using System.Linq;
using CSharp = Microsoft.CodeAnalysis.CSharp;

namespace CSharpUpdater.Steps
{
    internal class TypeReferenceReplacer : UpdaterASTVisitorBase
    {
        public TypeReferenceReplacer(CSharpUpdaterContext context)
            : base(context)
        {
        }

        public override void VisitIdentifierName(IdentifierNameSyntax node)
        {
            base.VisitIdentifierName(node);

            // var binds to the inferred type, so without this check the keyword itself would be
            // rewritten to a type name.
            if (node.IsVar)
                return;

            // Comparing hash codes only prefilters by simple name; the actual match is made later
            // against the bound symbol.
            var identifierHashCode = node.Identifier.Text.GetHashCode();
            var candidates = Configuration.TypesToReplace.Where(tr => tr.Source.EntityName.GetHashCode() == identifierHashCode);
            if (!candidates.Any())
                return;

            // Names that refer to a using alias are left as written.
            if (GetSemanticModel(node.SyntaxTree).GetAliasInfo(node) != null)
                return;

            ReplaceIfTypeReferencesMatches(node, candidates);
        }

        public override void VisitQualifiedName(QualifiedNameSyntax node)
        {
            base.VisitQualifiedName(node);

            ReplaceIfTypeReferencesMatches(node, node.Right);
        }

        public override void VisitGenericName(GenericNameSyntax node)
        {
            base.VisitGenericName(node);

            ReplaceIfTypeReferencesMatches(node, node);
        }

        public override void VisitAttribute(AttributeSyntax node)
        {
            var model = GetSemanticModel(node.SyntaxTree);
            var identifier = model.GetSymbolInfo(node.Name);

            // An attribute name binds to the attribute's constructor; anything else falls back to
            // visiting the children normally.
            if (identifier.Symbol == null || identifier.Symbol.Kind != SymbolKind.Method)
            {
                base.VisitAttribute(node);
                return;
            }

            var attributeConstructor = (IMethodSymbol)identifier.Symbol;
            var attributeTypeReference = attributeConstructor.ReceiverType.AsTypeReferenceSpec();
            var typeReplacement =
                Configuration.TypesToReplace.SingleOrDefault(candidate => candidate.Source.Matches(attributeTypeReference));

            if (typeReplacement == null)
            {
                base.VisitAttribute(node);
                return;
            }

            var replacementAttributeTypeName = WithMatchingAttributeShortName(typeReplacement.Target.EntityName, node.Name.ToFullString());
            var sourceRange = node.AsSourceRange();
            var isInUsingDirective = node.Ancestors().Any(a => a.IsKind(CSharp.SyntaxKind.UsingDirective));
            var updatedTypeReference = replacementAttributeTypeName.ILToSourceCodeName().QualifyAsRequired(typeReplacement.Target.DeclaredNamespace, Usings, model, mustFullyQualify: isInUsingDirective);
            // Children are not visited after this replacement, so the name visitors queue no
            // second edit for the same text.
            UpdateCollector.Replace(sourceRange, updatedTypeReference);
            RequiresAnotherPass |= typeReplacement.ForceUpdateRound;
        }

        /// <summary>
        /// Makes the suffix follow the original spelling: [FooAttribute] with target Bar gives
        /// BarAttribute, and [Foo] with target BarAttribute gives Bar.
        /// </summary>
        private string WithMatchingAttributeShortName(string replacementAttributeTypeName, string originalName)
        {
            var replacementHasAttribute = replacementAttributeTypeName.EndsWith("Attribute");
            var originalHasAttribute = originalName.EndsWith("Attribute");

            if (originalHasAttribute)
            {
                return replacementAttributeTypeName + (replacementHasAttribute ? string.Empty : "Attribute");
            }

            return replacementHasAttribute ? replacementAttributeTypeName.Substring(0, replacementAttributeTypeName.Length - "Attribute".Length) : replacementAttributeTypeName;
        }

        /// <summary>
        /// Checks the node against every configured type replacement.
        /// </summary>
        private void ReplaceIfTypeReferencesMatches(SyntaxNode node, SimpleNameSyntax toBeFound)
        {
            ReplaceIfTypeReferencesMatches(node, Configuration.TypesToReplace);
        }

        private void ReplaceIfTypeReferencesMatches(SyntaxNode node, IEnumerable<TypeReferenceUpdateConfig> candidates)
        {
            var model = GetSemanticModel(node.SyntaxTree);

            var symbol = model.GetSymbolInfo(node);
            // Names bound to anything other than a named type, such as a method or namespace, are
            // skipped.
            if (symbol.Symbol != null && symbol.Symbol.Kind != SymbolKind.NamedType)
                return;

            // For Old.Ns.Foo, where Old.Ns is a namespace or Foo is nested in it, the whole member
            // access is replaced so the old qualifier does not remain.
            var memberAccess = node.Parent as MemberAccessExpressionSyntax;
            if (memberAccess != null)
            {
                var expressionInfo = model.GetSymbolInfo(memberAccess.Expression);
                if (expressionInfo.Symbol != null && (expressionInfo.Symbol.Kind == SymbolKind.Namespace || IsNestedTypeOf(symbol, expressionInfo)))
                    node = memberAccess;
            }

            var actualType = symbol.Symbol.AsTypeReferenceSpec();

            var typeReplacement =
                candidates.SingleOrDefault(candidate => candidate.Source.Matches(actualType));

            if (typeReplacement == null)
                return;

            var replacement = typeReplacement.Target.TypeQualifiedName;

            var replacementSourceRange = node.AsSourceRange();
            var namedTypeSymbol = symbol.Symbol as INamedTypeSymbol;
            // For a generic type the range stops at the identifier and the replacement omits
            // generic parameters, so in Foo<int> only Foo is rewritten and the type arguments
            // remain.
            if (namedTypeSymbol != null && namedTypeSymbol.IsGenericType)
            {
                replacement = typeReplacement.Target.ToString(TypeReferenceSpec.TypeSubcomponent.SkipGenericParametersFromGenericTypes);
                var nameSyntax = node.IsKind(CSharp.SyntaxKind.QualifiedName) ? ((QualifiedNameSyntax)node).Right : node;
                replacementSourceRange = node.AsSourceRangeWithExplicitEndLocation(((GenericNameSyntax)nameSyntax).Identifier);
            }

            // Inside a using directive the name is fully qualified, because a using directive is
            // not resolved through the other usings.
            var isInUsingDirective = node.Ancestors().Any(a => a.IsKind(CSharp.SyntaxKind.UsingDirective));
            var updatedTypeReference = replacement.ILToSourceCodeName().QualifyAsRequired(typeReplacement.Target.DeclaredNamespace, Usings, model, mustFullyQualify: isInUsingDirective);
            UpdateCollector.Replace(replacementSourceRange, updatedTypeReference);
            RequiresAnotherPass |= typeReplacement.ForceUpdateRound;
        }

        /// <summary>
        /// True when the type in inner is declared directly inside the symbol in outer.
        /// </summary>
        private static bool IsNestedTypeOf(SymbolInfo inner, SymbolInfo outer)
        {
            return inner.Symbol != null && inner.Symbol.ContainingType == outer.Symbol;
        }
    }
}
