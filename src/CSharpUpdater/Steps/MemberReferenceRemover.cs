using System;
using System.Linq;
using APIUpdater.Framework;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core.Replacements;
using APIUpdater.Framework.Data;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using CSharpUpdater.Extensions;

namespace CSharpUpdater.Steps
{
    /// <summary>
    /// Removes calls to configured methods, keeps the call target as a temporary, and turns the
    /// call's arguments into variable declarations.
    /// </summary>
    class MemberReferenceRemover : UpdaterASTVisitorBase
    {
        public MemberReferenceRemover(CSharpUpdaterContext context) : base(context)
        {
        }

        public override void VisitInvocationExpression(InvocationExpressionSyntax node)
        {
            // The base visit runs first, so calls nested inside this one are handled before it.
            base.VisitInvocationExpression(node);
            var invoked = SymbolInfoFor(node);

            // A call through a bare name is handled only when the method is static and its
            // containing type is named by a using static on the compilation unit.
            if (!IsMethodDeclaredInStaticalyImportedType(node, invoked))
                return;

            ReplaceIfRequired(
                node,
                node.Expression,
                node.Expression.FirstAncestorOrSelf<SimpleNameSyntax>(),
                node,
                node.Expression.GetLocation().GetLineSpan().StartLinePosition);
        }

        private static bool IsMethodDeclaredInStaticalyImportedType(InvocationExpressionSyntax node, SymbolInfo invoked)
        {
            if (!node.Expression.IsKind(SyntaxKind.IdentifierName))
                return false;
            return invoked.Symbol != null && 
                invoked.Symbol.IsStatic && 
                node.SyntaxTree.GetCompilationUnitRoot().Usings.Any(u => u.StaticKeyword.IsKind(SyntaxKind.StaticKeyword) && u.Name.ToString() == invoked.Symbol.ContainingSymbol.ToDisplayString());
        }

        public override void VisitMemberAccessExpression(MemberAccessExpressionSyntax node)
        {
            base.VisitMemberAccessExpression(node);
            ReplaceIfRequired(
                node,
                node.Expression,
                node.Name,
                node.Parent as InvocationExpressionSyntax,
                node.Name.GetLocation().GetLineSpan().StartLinePosition);
        }

        public override void VisitConditionalAccessExpression(ConditionalAccessExpressionSyntax node)
        {
            base.VisitConditionalAccessExpression(node);

            var invocationExpression = node.WhenNotNull as InvocationExpressionSyntax;

            if (invocationExpression == null)
                return;

            var invocation = invocationExpression.Expression as MemberBindingExpressionSyntax;

            if (invocation == null)
                return;

            // When a method is called with a conditional check then the method invocation in MemberBindingExpressionSyntax refers oly to 
            // method name without any reference to the target object, which was already invoked in ConditionalAccessExpressionSyntax.
            // We need to xonsider only remainder of the method call chain starting from QuestionMarkToken.

            LinePosition start = node.OperatorToken.GetLocation().GetLineSpan().EndLinePosition; // skip QuestionMarkToken

            ReplaceIfRequired(
                node,
                node.Expression,
                invocation.Name,
                invocationExpression,
                start);
        }

        private void ReplaceIfRequired(ExpressionSyntax node, ExpressionSyntax target, SimpleNameSyntax name, InvocationExpressionSyntax invocation, LinePosition startOfMemberToRemove)
        {
            if (invocation == null)
                return;
            // Comparing hash codes only narrows the candidates cheaply; Matches below decides.
            var nameHashcode = name.Identifier.Text.GetHashCode();
            var candidateConfigurations = Configuration.MemberReferencesToRemove.Where(candidate => candidate.Source.MemberName.GetHashCode() == nameHashcode);

            if (!candidateConfigurations.Any())
            {
                return; // can exit early - no config could match it
            }

            var invoked = SymbolInfoFor(name);

            if (invoked.Symbol == null)
                return;

            if (invoked.Symbol.Kind != SymbolKind.Method)
                return;

            var member = invoked.Symbol.AsMemberReferenceSpec();

            // SingleOrDefault throws if more than one configuration matches the same method.
            var removalConfig = candidateConfigurations.SingleOrDefault(candidate => candidate.Source.Matches(member));

            if (removalConfig == null) // none of the candidate configurations really matched this specific rename
                return;

            // remove whole invocation either way
            ExpandArgumentsAsNeeded(invoked, invocation);

            RemoveMemberReferenceAndKeepTargetExpressionIfRequired(target, node, name.Identifier, invocation, startOfMemberToRemove); 

            // A matching configuration can ask for another round over the updated source.
            RequiresAnotherPass |= removalConfig.ForceUpdateRound;
        }

        private void RemoveMemberReferenceAndKeepTargetExpressionIfRequired(ExpressionSyntax target, ExpressionSyntax start, SyntaxToken identifier, InvocationExpressionSyntax invocationToRemove, LinePosition startOfMemberToRemove)
        {
            target.Accept(new MemberReferenceRemoverVisitor(start, startOfMemberToRemove, identifier, invocationToRemove, UpdateCollector, GetSemanticModel(start.SyntaxTree)));
        }

        /// <summary>
        /// Arguments may contain inline declarations for out params. When we remove
        /// the method that uses them we also have to unwrap their expression as inline var declarations
        /// do not work outside the original method call's scope.
        /// </summary>
        private void ExpandArgumentsAsNeeded(SymbolInfo member, InvocationExpressionSyntax invocation)
        {
            if (invocation.ArgumentList.Arguments.Count == 0) // nothing to do if no arguments
                return;

            WrapStatementsInBlockIfNeeded(invocation);

            AddArgumentsTo(invocation.ArgumentList, member.Symbol.Name);
        }

        /// <summary>
        /// inline declaration cannot exist outside of the call scope so we need to wrap the statement to create
        /// new scope for the declarations.
        /// </summary>
        /// <param name="invocation"></param>
        private void WrapStatementsInBlockIfNeeded(SyntaxNode invocation)
        {
            var statement = (ExpressionStatementSyntax)invocation.FirstAncestorOrSelf<SyntaxNode>(node => node.IsKind(SyntaxKind.ExpressionStatement));
            // Wrapping is needed only when the statement isn't directly inside a block, e.g. the
            // body of an if without braces; a call outside an expression statement is never
            // wrapped.
            var scopeIntroduced = statement == null || statement.Parent.IsKind(SyntaxKind.Block);
            if (scopeIntroduced)
                return; // the call is not in an expression statement, or already in new scope - no need to wrap in block

            // If it's within control statement that introduces new scope (for example `if` or `foreach`)
            // we need to wrap the call in block to take care of the variables that out params now become.
            var statementRange = statement.AsSourceRange();
            UpdateCollector.Insert(statementRange.Start, "{");
            // The closing brace goes one column past the statement's end.
            UpdateCollector.Insert(new SourcePosition(statementRange.End.Line, statementRange.End.Column + 1), "}"); // +1 for the `;` that normally should follow
        }

        private void AddArgumentsTo(ArgumentListSyntax argumentList, string namePrefix)
        {
            // The token seen before each argument is "(" for the first and "," for the rest.
            SyntaxNodeOrToken previousNode = null;

            foreach(var child in argumentList.ChildNodesAndTokens())
            {
                if(child.IsToken) 
                {
                    // child is one of `(` `,` `)` characters
                    previousNode = child;
                    continue; // nothing to do
                }
                // else child is node
                var node = child;

                var position = node.GetLocation().GetLineSpan().StartLinePosition;
                var name = UniqueNameProvider.Instance.MakeName(namePrefix, position.Line, position.Character);

                // "(" becomes "var <name> = " and each "," becomes "; var <name> = ", so every
                // argument becomes its own declaration.
                if(previousNode.IsKind(SyntaxKind.CommaToken))
                {
                    // a separator between arguments ends the previous assignment
                    UpdateCollector.Replace(previousNode.GetLocation().GetLineSpan().AsSourceRange(), "; var " + name + " = ");
                } 
                else
                {
                    UpdateCollector.Replace(previousNode.GetLocation().GetLineSpan().AsSourceRange(), "var " + name + " = ");
                }

            }
            // Dropping ")" lets the statement's own ";" end the last declaration.
            UpdateCollector.Remove(argumentList.GetLastToken().AsSourceRange());
        }
    }
}
