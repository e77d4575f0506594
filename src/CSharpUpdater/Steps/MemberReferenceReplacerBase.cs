/*
 * Rewrites references to configured members in a C# syntax tree. Each generic or identifier name
 * outside a using directive is filtered by its text, resolved to a symbol, converted to a member
 * spec and matched to one configuration; subclasses supply those three hooks. If the change can be
 * done by swapping the name, because of related declaring types, extension/instance swaps or a
 * configured type replacement, this class records the edit in UpdateCollector and may add a using
 * directive. Otherwise the subclass's ApplyNonTrivialReplacement handles it. The shared Usings
 * collection keeps a namespace from being inserted again once it has been added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core.Replacements;
using APIUpdater.Framework.Log;
using CSharpUpdater.Extensions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;

namespace CSharpUpdater.Steps
{
    internal abstract class MemberReferenceReplacerBase<T> : UpdaterASTVisitorBase where T : MemberReferenceReplacementConfig
    {
        /// <summary>
        /// Returning null leaves the node unchanged.
        /// </summary>
        protected abstract T ConfigFor(IEnumerable<T> candidates, MemberReferenceSpec member);
        /// <summary>
        /// Pre-filter by identifier text only; an empty result returns before any symbol
        /// resolution.
        /// </summary>
        protected abstract IEnumerable<T> CandidateConfigurationsMatchingMemberName(string name);
        /// <summary>
        /// Called only when ApplySimpleNameReplacement returned false for the node.
        /// </summary>
        protected abstract void ApplyNonTrivialReplacement(SimpleNameSyntax node, SymbolInfo resolved, T replacement);

        public MemberReferenceReplacerBase(CSharpUpdaterContext context) : base(context) {}

        public override void VisitGenericName(GenericNameSyntax node)
        {
            // Children such as type arguments are visited first, so their edits are recorded
            // before this name's edit.
            base.VisitGenericName(node);
            ReplaceIfRequired(node);
        }

        public override void VisitIdentifierName(IdentifierNameSyntax node)
        {
            base.VisitIdentifierName(node);

            // Names anywhere inside a using directive are skipped, so import lines are never
            // rewritten here.
            if (node.FirstAncestorOrSelf<UsingDirectiveSyntax>() != null)
                return;

            ReplaceIfRequired(node);
        }

        private void ReplaceIfRequired(SimpleNameSyntax node)
        {
            // The name filter runs before SymbolInfoFor, so names with no configured counterpart
            // never reach the semantic model.
            IEnumerable<T> candidates = CandidateConfigurationsMatchingMemberName(node.Identifier.Text);
            if (!candidates.Any())
                return;

            var resolved = SymbolInfoFor(node);
            if (resolved.Symbol == null)
                return;  //this may happen in cases where we have an error evaluating the expression (for examples with dynamic or var expressions);

            var resolvedMember = resolved.Symbol.AsMemberReferenceSpec();
            // A null spec means the symbol cannot be described as a member reference, and the node
            // is left alone.
            if (resolvedMember == null)
                return;

            var replacement = ConfigFor(candidates, resolvedMember);
            if (replacement == null)
                return;

            // The simple rename is tried first; the subclass hook runs only when it returns false.
            if (ApplySimpleNameReplacement(node, resolved.Symbol, null, replacement))
                return;

            ApplyNonTrivialReplacement(node, resolved, replacement);
        }

        /// <summary>
        /// Returns true whenever the replacement qualifies as a simple name swap, even if the
        /// rename is then suppressed because a clashing initializer assignment was commented out
        /// instead.
        /// </summary>
        protected bool ApplySimpleNameReplacement(SimpleNameSyntax nodeToReplace, ISymbol member, object namedExpression, MemberReferenceReplacementConfig replacement)
        {
            string listedNamespace;
            if (!IsSimpleNameReplacement(member, replacement, out listedNamespace))
                return false;

            // The flag is OR'd, so an earlier request for another pass is never cleared.
            RequiresAnotherPass |= replacement.ForceUpdateRound;

            // In an object initializer that already assigns the target name, renaming would create
            // a second assignment to that member, so the original assignment is commented out
            // instead.
            if (!CommentedOutClashingNamedExpression(nodeToReplace, replacement.Target.MemberName))
            {
                var replacementRange = ReplacementRangeForSimpleReplacement(nodeToReplace, member, replacement);
                UpdateCollector.Replace(replacementRange, ReplacementFor(member, replacement));

                // The import is added only together with the rename, never when the assignment was
                // commented out.
                InsertUsingNamespaceIfRequired(nodeToReplace, listedNamespace);
            }

            return true;
        }

        private void InsertUsingNamespaceIfRequired(SimpleNameSyntax nodeToReplace, string namespaceToImport)
        {
            // A null or blank namespace means nothing needs importing; IsSimpleNameReplacement
            // sets null unless an extension method from a namespace not yet in Usings is the
            // target.
            if (string.IsNullOrWhiteSpace(namespaceToImport)) 
                return;
            if (Usings.Contains(namespaceToImport)) 
                return;

            // The namespace is recorded before the insertion, so later replacements in the same
            // file skip it.
            Usings.Add(namespaceToImport);

            // Placement order: after the last top-level using; if there is none, after the
            // trailing trivia of the last directive; otherwise at the start of the file.
            var addUsingAt = GetLastUsingStatementEndPosition(nodeToReplace);
            if (!addUsingAt)
            {
                var directive = nodeToReplace.SyntaxTree.GetRoot().GetLastDirective();
                if (directive != null)
                {
                    addUsingAt = directive.GetTrailingTrivia().Last().GetLocation().GetLineSpan().EndLinePosition.AsSourcePosition();
                }
                else
                {
                    addUsingAt = nodeToReplace.SyntaxTree.GetRoot().GetLocation().GetLineSpan().StartLinePosition.AsSourcePosition();
                }
            }

            UpdateCollector.Insert(addUsingAt, "using " + namespaceToImport + ";");
        }

        private static SourcePosition GetLastUsingStatementEndPosition(SimpleNameSyntax nodeToReplace)
        {
            // Only direct children of the root are searched, so usings declared inside a namespace
            // block are not found.
            var lastNode = nodeToReplace.SyntaxTree.GetRoot().ChildNodes().LastOrDefault(node => node.IsKind(SyntaxKind.UsingDirective));
            var lastUsingEndLinePosition = SourcePosition.Invalid;
            if (lastNode != null)
            {
                lastUsingEndLinePosition = lastNode.GetLocation().GetLineSpan().EndLinePosition.AsSourcePosition();
            }
            return lastUsingEndLinePosition;
        }

        private SourceRange ReplacementRangeForSimpleReplacement(SimpleNameSyntax nodeToReplace, ISymbol member, MemberReferenceReplacementConfig replacement)
        {
            // For a generic name the end comes from the identifier alone, so in Foo<int> only Foo
            // is replaced and the type argument list is kept.
            FileLinePositionSpan span = (nodeToReplace is GenericNameSyntax) ? nodeToReplace.Identifier.GetLocation().GetLineSpan() : nodeToReplace.GetLocation().GetLineSpan();
            var start = nodeToReplace.GetLocation().GetLineSpan().StartLinePosition.AsSourcePosition();

            var end = span.EndLinePosition.AsSourcePositionOffsetedByOne();

            // When a method becomes a property, the range is extended through the argument list,
            // so obj.GetCount() becomes obj.Count without the parentheses and arguments.
            if (IsMethodBeingReplacedWithProperty(member, replacement))
            {
                // Takes the nearest enclosing invocation.
                var invocation = nodeToReplace.FirstAncestorOrSelf<InvocationExpressionSyntax>(i => true);
                if (invocation != null)
                    end = invocation.ArgumentList.GetLocation().GetLineSpan().EndLinePosition.AsSourcePositionOffsetedByOne();
            }

            return new SourceRange(start, end);
        }

        private static bool IsMethodBeingReplacedWithProperty(ISymbol originalMember, MemberReferenceReplacementConfig replacement)
        {
            return originalMember.Kind == SymbolKind.Method && !replacement.Target.IsMethod;
        }

        private bool IsSimpleNameReplacement(ISymbol member, MemberReferenceReplacementConfig replacement, out string namespaceToImport)
        {
            namespaceToImport = null;

            // A name-only replacement, or a declaring type that equals or derives from the
            // target's declaring type, needs nothing but the new name.
            if (replacement.IsSimpleNameReplacement() || member.ContainingType.IsSameOrSubTypeOf(replacement.Target.DeclaringType))
                return true;

            if (IsReplacingInstanceMethodWithExtension(member, replacement))
            {
                // The namespace is requested only if it is not already in Usings.
                namespaceToImport = Usings.Any(u => u == replacement.Target.DeclaringType.Namespace) 
                    ? null 
                    : replacement.Target.DeclaringType.Namespace;
                return true;
            }

            if (IsReplacingExtensionMethodWithInstance(member, replacement))
            {
                return true;
            }

            // SingleOrDefault throws if more than one type replacement matches the source
            // declaring type.
            var declaringTypeUpdate = Configuration.TypesToReplace.SingleOrDefault
                (t => replacement.Source.DeclaringType.Matches(t.Source));

            // Renaming is enough when the declaring type itself is being replaced by the target
            // member's declaring type.
            var isTypeReplacment = declaringTypeUpdate != null && replacement.Target.DeclaringType.Matches(declaringTypeUpdate.Target);

            return isTypeReplacment;
        }

        protected bool IsReplacingInstanceMethodWithExtension(ISymbol originalMember, MemberReferenceReplacementConfig replacement)
        {
            // A static original cannot be an instance call, so it never counts as an
            // instance-to-extension swap.
            if (originalMember.IsStatic) return false;
            IMethodSymbol replacementMethodDeclaration = ResolveMethod(replacement.Target);

            // The result is null, and this check false, when the target is not a method or its
            // declaring type cannot be resolved.
            return replacementMethodDeclaration != null && replacementMethodDeclaration.IsExtensionMethod;
        }

        protected bool IsReplacingExtensionMethodWithInstance(ISymbol originalMember, MemberReferenceReplacementConfig replacement)
        {
            var originalMethod = originalMember as IMethodSymbol;
            if (originalMethod == null || !originalMethod.IsExtensionMethod)
                return false;

            var replacementMethodDeclaration = ResolveMethod(replacement.Target);
            return replacementMethodDeclaration != null && !replacementMethodDeclaration.IsStatic;
        }

        private IMethodSymbol ResolveMethod(MemberReferenceSpec methodSpec)
        {
            // Targets that are not methods yield null, so both extension checks are false for
            // them.
            if (!methodSpec.IsMethod) return null;

            var types = Compilation.FindTypeDeclarationByName(methodSpec.DeclaringType.QualifiedName);
            if (types != null)
                return types.FindMethod(candidate => SignatureMatches(candidate, methodSpec));

            // Resolution failure is logged at Info level only, and the caller treats the target as
            // an ordinary member.
            UpdaterContext.Listener.Log(LogLevel.Info, "Fail to resolve target of replacement ({0}) because type {1} could not be resolved.", methodSpec, methodSpec.DeclaringType.FullyQualifiedName);
            return null;
        }

        private bool SignatureMatches(IMethodSymbol candidate, MemberReferenceSpec toBeMatched)
        {
            if (candidate.Name != toBeMatched.MemberName) return false;
            // Counts must be equal. For an extension method declaration, Roslyn lists the this
            // parameter in Parameters, so the spec must include it too.
            if (candidate.Parameters.Length != toBeMatched.ParameterTypes.Count()) return false;

            // Parameters are compared by position, with the spec's type matched against the
            // candidate's.
            for (int i = 0; i < candidate.Parameters.Length; i++)
            {
                TypeReferenceSpec candidateParameter = candidate.Parameters[i].Type.AsTypeReferenceSpec();
                TypeReferenceSpec parameterToMatch = toBeMatched.ParameterTypes.ElementAt(i);
                if (!parameterToMatch.Matches(candidateParameter))
                    return false;
            }

            return true;
        }

        private bool CommentedOutClashingNamedExpression(SimpleNameSyntax namedExpression, string replacement)
        {
            if (namedExpression == null)
                return false;

            // Uses the nearest initializer ancestor; only its assignment expressions are
            // considered.
            var initializer = namedExpression.Ancestors().OfType<InitializerExpressionSyntax>().FirstOrDefault();
            if (initializer == null)
                return false;

            var rangeToComment = RangeToCommentOutDueToClashingNameInObjectInitializer
                (initializer.Expressions.OfType<AssignmentExpressionSyntax>(), namedExpression, replacement);

            // An invalid range means there is no clash, and the normal rename proceeds.
            if (!rangeToComment.IsValid) 
                return false;

            // The two inserts wrap the computed range in a block comment.
            UpdateCollector.Insert(rangeToComment.Start, "/*");
            UpdateCollector.Insert(rangeToComment.End, "*/");

            UpdaterContext.Listener.Log(LogLevel.Info, "warning: Expression '{0}' in '{1}' has been commented out due to member '{2}' being replaced with '{3}'.",
                namedExpression.ToString(), namedExpression.GetLocation().GetMappedLineSpan().Path, namedExpression.Identifier, replacement);

            return true;
        }

        /// <summary>
        /// Find the range to comment out assigning the original member (replaced one) in the object initializer due to the clash of replacement member name (simple name).
        /// </summary>
        private SourceRange RangeToCommentOutDueToClashingNameInObjectInitializer
            (IEnumerable<AssignmentExpressionSyntax> elements, SimpleNameSyntax tbr, string replacementName)
        {
            // Token equality picks the assignment whose left side is this very node, not just any
            // assignment with the same text.
            var originalExpression = elements.SingleOrDefault(ae => IdentifierEquals(ae, tbr));

            // A range is produced only if the initializer also assigns the replacement name, e.g.
            // new X { Old = 1, New = 2 } when Old is renamed to New.
            if (!elements.Any(ae => IdentifierEquals(ae, replacementName)) || originalExpression == null)
                return SourceRange.InvalidRange;

            var originalExpressionParentLineSpan = originalExpression.GetLocation().GetLineSpan();

            SourcePosition commentOutEnd;
            LinePosition commentOutStart;
            // For the first element, the comment runs from its start through the first comma in
            // the initializer, removing the element and its separator.
            if (originalExpression == elements.First())
            {
                commentOutStart = originalExpression.GetLocation().GetLineSpan().StartLinePosition;
                var firstComma = originalExpression.Parent.DescendantTokens().Where(t => t.IsKind(SyntaxKind.CommaToken)).First();
                commentOutEnd = firstComma.GetLocation().GetLineSpan().EndLinePosition.AsSourcePosition();
            }
            else
            {
                // For other elements, the comment starts just past the last comma positioned
                // before the expression's start, so the preceding separator is covered, and it
                // ends at the expression's end.
                var lastCommaOnOrBeforePreviousLine = originalExpression.Parent.DescendantTokens()
                    .Where(t => t.IsKind(SyntaxKind.CommaToken) && t.GetLocation().GetLineSpan().StartLinePosition < originalExpressionParentLineSpan.StartLinePosition).Last();

                commentOutStart = lastCommaOnOrBeforePreviousLine.GetLocation().GetLineSpan().EndLinePosition;
                commentOutEnd = originalExpression.GetLocation().GetLineSpan().EndLinePosition.AsSourcePosition();
            }

            return new SourceRange(commentOutStart.AsSourcePositionOffsetedByOne(), commentOutEnd);
        }

        private bool IdentifierEquals(AssignmentExpressionSyntax ae, string identifier)
        {
            // Only plain identifiers on the left count; ValueText ignores a leading @, so @New
            // matches New.
            var left = ae.Left as IdentifierNameSyntax;
            if (left == null) return false;

            return left.Identifier.ValueText == identifier;
        }

        private bool IdentifierEquals(AssignmentExpressionSyntax ae, SimpleNameSyntax tbr)
        {
            var left = ae.Left as IdentifierNameSyntax;
            if (left == null) return false;

            return left.Identifier == tbr.Identifier;
        }

        private static string ReplacementFor(ISymbol original, MemberReferenceReplacementConfig replacement)
        {
            // A property replaced by a method gets "()", e.g. obj.Count becomes obj.GetCount();
            // the reverse case is handled by widening the replacement range.
            string parentheses = (original.Kind == SymbolKind.Property && replacement.Target.IsMethod) ? "()" : string.Empty;
            // A wildcard target member name keeps the original name.
            string name = replacement.Target.IsWildcard(MemberReferenceSpec.ReferenceSubcomponent.MemberName) 
                ? original.Name 
                : replacement.Target.MemberName;
            return name + parentheses;
        }
    }
}
