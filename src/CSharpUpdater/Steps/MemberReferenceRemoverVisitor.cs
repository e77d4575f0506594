using System;
using System.Linq;
using APIUpdater.Framework.Core.Replacements;
using APIUpdater.Framework.Data;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using CSharpUpdater.Extensions;
using Microsoft.CodeAnalysis.Text;
using APIUpdater.Framework.Configuration;

namespace CSharpUpdater.Steps
{
    /// <summary>
    /// Visits the target of a removed call; the kind of target decides whether it is removed with
    /// the call or kept as a temporary.
    /// </summary>
    class MemberReferenceRemoverVisitor : CSharpSyntaxVisitor
    {
        private ExpressionSyntax m_WholeExpressionStart;
        private InvocationExpressionSyntax m_InvocationToRemove;
        private SyntaxToken m_Identifier;
        private LinePosition m_StartOfMemberToRemove;
        private SemanticModel m_SemanticModel;

        private IUpdateCollector<object> m_UpdateCollector;

        public MemberReferenceRemoverVisitor(ExpressionSyntax wholeExpressionStart, LinePosition startOfMemberToRemove, SyntaxToken identifier, InvocationExpressionSyntax invocationToRemove, IUpdateCollector<object> updateCollector, SemanticModel semanticModel)
        {
            m_StartOfMemberToRemove = startOfMemberToRemove;
            m_WholeExpressionStart = wholeExpressionStart;
            m_UpdateCollector = updateCollector;
            m_Identifier = identifier;
            m_InvocationToRemove = invocationToRemove;
            m_SemanticModel = semanticModel;
        }

        public override void VisitIdentifierName(IdentifierNameSyntax node)
        {
            var endPosition = InvocationExpressionEndLocationFor();
            // Line + 1 turns Roslyn's zero-based line into the line SourcePosition uses; the
            // character is passed unchanged.
            m_UpdateCollector.Remove(new SourceRange(m_WholeExpressionStart.AsSourcePosition(), new SourcePosition(endPosition.Line + 1, endPosition.Character)));
        }

        public override void VisitMemberAccessExpression(MemberAccessExpressionSyntax node)
        {
            // A target that doesn't bind to a symbol records no update.
            var symbol = m_SemanticModel.GetSymbolInfo(node.Expression);

            if (symbol.Symbol == null)
                return;

            // if qualified by a namespace - static member invocation on a fully qualified type. We can swallow whole call as only the member name was used (i.e. `Namespace.Class`.StaticMethod(``parameters``).SomeOtherUnrelatedChainedCall)
            // if not we need to BOTH ASSIGN the full target expression to temporary and remove the method invocation since it already consumes the parameters
            // (i.e. Target.`NonvirtualChainedInvocation()`.SomeOtherUnrelatedChainedCall => var _tmp_0 = Target; SomeOtherUnrelatedChainedCall)
            if (symbol.Symbol.Kind == SymbolKind.Namespace)
            {   
                // do not include parameters of the method call and remove member access after the call.
                var endPosition = InvocationExpressionEndLocationFor();
                // A namespace-qualified target names a type, so everything from the expression's
                // start up to the argument list goes, with nothing to keep.
                m_UpdateCollector.Remove(new SourceRange(m_WholeExpressionStart.AsSourcePosition(), new SourcePosition(endPosition.Line + 1, endPosition.Character)));
            }
            else
            {
                RemoveAndAssignTargetExpression(node);
            }
        }

        public override void VisitObjectCreationExpression(ObjectCreationExpressionSyntax node)
        {
            RemoveAndAssignTargetExpression(node);
        }

        public override void VisitInvocationExpression(InvocationExpressionSyntax node)
        {
            RemoveAndAssignTargetExpression(node);
        }

        public override void VisitParenthesizedExpression(ParenthesizedExpressionSyntax node)
        {
            RemoveAndAssignTargetExpression(node);
        }

        public override void VisitCastExpression(CastExpressionSyntax node)
        {
            RemoveAndAssignTargetExpression(node);
        }

        public override void VisitConditionalAccessExpression(ConditionalAccessExpressionSyntax node)
        {
            base.VisitConditionalAccessExpression(node);

            // Only a conditional call as the target is kept as a temporary; any other conditional
            // access records nothing.
            var invocationExpression = node.WhenNotNull as InvocationExpressionSyntax;

            if (invocationExpression == null)
                return;

            RemoveAndAssignTargetExpression(node);
        }

        public override void VisitElementAccessExpression(ElementAccessExpressionSyntax node)
        {
            RemoveAndAssignTargetExpression(node);
        }

        private void RemoveAndAssignTargetExpression(ExpressionSyntax toBeRemoved)
        {
            bool parentInvocationHasParams;
            var start = m_StartOfMemberToRemove;
            var end = InvocationExpressionEndLocationFor(out parentInvocationHasParams);
            // With arguments, "; " separates the temporary's declaration from the declarations the
            // arguments become.
            var replacement = parentInvocationHasParams ? "; " : string.Empty;
            var position = new SourceRange(start.Line + 1, start.Character, end.Line + 1, end.Character); // from one of the preceding punctuation marks (;/(/,) to the end of last parameter or closing brace
            m_UpdateCollector.Replace(position, replacement);

            // assign target expression to a temporary variable

            var startPosition = m_WholeExpressionStart.GetLocation().GetLineSpan().StartLinePosition;
            var name = UniqueNameProvider.Instance.MakeName(m_Identifier.ValueText, startPosition.Line, startPosition.Character);
            m_UpdateCollector.Insert(toBeRemoved.AsSourcePosition(), "var " + name + " = ");
        }

        /// <summary>
        /// Will return the SINGLE point in the expression tree that has to be removed. 
        /// Whenever there are parameters (i.e. method invocation) we will cut up to the `;` / `,` / `(` preceding the current
        /// expression. When there are no parameters (i.e. member access) we use the closing brace of the argument list to determine
        /// start position of the deletion.
        /// </summary>
        private LinePosition InvocationExpressionEndLocationFor()
        {
            bool parentInvocationHasParams;
            return InvocationExpressionEndLocationFor(out parentInvocationHasParams);
        }

        /// <summary>
        /// Will return the SINGLE point in the expression tree that has to be removed. 
        /// Whenever there are parameters (i.e. method invocation) we will cut up to the `;` / `,` / `(` preceding the current
        /// expression. When there are no parameters (i.e. member access) we use the closing brace of the argument list to determine
        /// start position of the deletion.
        /// </summary>
        private LinePosition InvocationExpressionEndLocationFor(out bool parentInvocationHasParams)
        {
            // With arguments the cut ends where the argument list starts, leaving the arguments
            // for AddArgumentsTo; without, it ends after the list, taking the empty "()" too.
            parentInvocationHasParams = this.m_InvocationToRemove.ArgumentList.Arguments.Any();
            var argumentLocations = this.m_InvocationToRemove.ArgumentList.GetLocation().GetLineSpan();
            return parentInvocationHasParams ? argumentLocations.StartLinePosition : argumentLocations.EndLinePosition;
        }
    }
}
