/*
 * Retargets method calls so that the receiver and one argument trade places and the method name
 * changes. For example, with ArgumentToReplace 1, a.M(x, b) becomes b.N(x, a). Candidates are
 * pre-filtered by name hash, and ConfigFor keeps the single one whose source spec matches the
 * resolved member. The swap is done only when the base class did not treat the replacement as a
 * plain rename.
 */
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using CSharpUpdater.Extensions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CSharpUpdater.Steps
{
    internal class MethodRetargeter : MemberReferenceReplacerBase<MethodRetargetConfig>
    {
        public MethodRetargeter(CSharpUpdaterContext context) : base(context) {}

        protected override void ApplyNonTrivialReplacement(SimpleNameSyntax nodeToReplace, SymbolInfo resolved, MethodRetargetConfig replacement)
        {
            // Expects the name to sit inside a member access that is the invocation's expression;
            // anything else is logged and skipped.
            var parentInvocationExpression = nodeToReplace.Parent.Parent as InvocationExpressionSyntax;
            if (parentInvocationExpression == null)
            {
                UpdaterContext.Listener.LogInvalidExpressionInMethodRetargeting(nodeToReplace.Parent.ToString(), nodeToReplace.PathAndLocation(), replacement.ToString());    
                return;
            }

            var memberAccessExpression = (MemberAccessExpressionSyntax) parentInvocationExpression.Expression;

            // ArgumentToReplace is a zero-based index; ElementAt throws if the call has fewer
            // arguments.
            var argumentNodeToReplace = parentInvocationExpression.ArgumentList.Arguments.ElementAt(replacement.ArgumentToReplace);

            var exchanged = memberAccessExpression.Expression.GetLocation().GetLineSpan().AsSourceRange();
            var argument = argumentNodeToReplace.AsSourceRange();
            
            // The two moves swap the receiver text and the argument text.
            UpdateCollector.Move(exchanged, argument.Start);
            UpdateCollector.Move(argument, exchanged.Start);
            UpdateCollector.Replace(nodeToReplace.AsSourceRange(), replacement.Target.MemberName);

            RequiresAnotherPass |= replacement.ForceUpdateRound;
        }

        protected override MethodRetargetConfig ConfigFor(IEnumerable<MethodRetargetConfig> candidates, MemberReferenceSpec member)
        {
            return candidates.SingleOrDefault(candidate => candidate.Source.Matches(member));
        }

        protected override IEnumerable<MethodRetargetConfig> CandidateConfigurationsMatchingMemberName(string name)
        {
            int nameHashCode = name.GetHashCode();
            // Equal strings hash equally, so no match is lost; hash collisions are removed later
            // by the exact Matches check in ConfigFor.
            return Configuration.MethodRetargets.Where(mr => mr.Source.MemberName.GetHashCode() == nameHashCode);
        }
    }
}
