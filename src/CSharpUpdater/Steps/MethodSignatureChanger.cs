/*
 * Rewrites calls to methods whose configured signature change drops parameters, deleting or
 * relocating the dropped arguments in the source text. Each invocation is looked up after its
 * children are visited. On a match, ProcessInvocation stores the invocation and the removal start
 * index in shared properties, adds braces around an enclosing statement that has none, picks the
 * nearest enclosing statement or declaration as the calling context, and handles each removed
 * argument. Arguments without side effects are deleted. Other arguments are either commented out
 * or hoisted into a local declared before the calling context. A method reference that matches a
 * change but is not called only produces a warning.
 */
using CSharpUpdater.Extensions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core.Replacements;
using APIUpdater.Framework.Data;
using APIUpdater.Framework.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CSharpUpdater.Steps
{
	class MethodSignatureChanger : UpdaterASTVisitorBase
	{
		public MethodSignatureChanger(CSharpUpdaterContext context): base(context) {}

		public override void VisitInvocationExpression(InvocationExpressionSyntax node)
    {
      // Children are visited first, so invocations nested inside the arguments are handled before
      // this one.
      base.VisitInvocationExpression(node);

      IMethodSymbol methodSymbol;
      var matchingUpdate = ConfiguredUpdateFor(node.Expression, out methodSymbol);

      if (matchingUpdate == null) return;

      ProcessInvocation(node, methodSymbol.Name, matchingUpdate.Removals);

			// The |= keeps the flag set once any matched change has asked for another update
			// round.
			RequiresAnotherPass |= matchingUpdate.ForceUpdateRound;
    }

		public override void VisitMemberAccessExpression (MemberAccessExpressionSyntax node)
		{
			base.VisitMemberAccessExpression (node);

			// A member access that is the callee of an invocation is handled by
			// VisitInvocationExpression; only method groups used without a call, such as one
			// assigned to a delegate, continue past here.
			if (node.Parent.IsKind(SyntaxKind.InvocationExpression))
				return;

			IMethodSymbol methodSymbol;
      var sigChange = ConfiguredUpdateFor(node, out methodSymbol);

			if (sigChange == null)
        return;

      // A method group has no argument list to edit, so the site is only reported with its path
      // and location.
      UpdaterContext.Listener.Log(
				APIUpdater.Framework.Log.LogLevel.Warning,
				"{0}: delegates to method '{1}' cannot be automatically updated (signature change). Please, fix this manually.",
				node.PathAndLocation(),
				methodSymbol);

		}

    /// <summary>
    /// Returns the one configured change whose source member matches the symbol the expression
    /// binds to, or null. The Contains check is only a cheap text filter: `obj.Foo` passes for a
    /// config member named Foo and also for one named oo, and the symbol match then decides.
    /// SingleOrDefault throws if two configs match the same symbol. resolvedMethod is null when
    /// nothing passes the text filter or the symbol is not a method.
    /// </summary>
    private MethodSignatureChangeConfig ConfiguredUpdateFor(ExpressionSyntax expression, out IMethodSymbol resolvedMethod)
    {
      var expressionAsString = expression.ToString();

      var matchingSignatureChanges = Configuration.MethodSignatureChanges.Where(msc => expressionAsString.Contains(msc.Source.MemberName));
      resolvedMethod = null;

      if (!matchingSignatureChanges.Any())
        return null;

      var symbolInfo = SymbolInfoFor(expression);

      resolvedMethod = symbolInfo.Symbol as IMethodSymbol;

      // Expressions that bind to no symbol are left untouched.
      if (symbolInfo.Symbol == null)
        return null;

      var candidate = symbolInfo.Symbol.AsMemberReferenceSpec();

      return matchingSignatureChanges.SingleOrDefault(signatureChange => signatureChange.Source.Matches(candidate));
    }

    private void ProcessInvocation(InvocationExpressionSyntax invocation, string methodName, IEnumerable<int> removals)
    {
      // HasNoSeparatorLeftToRemove compares this value with 0 to decide whether removing argument
      // 0 leaves a comma to clean up.
      RemovingAllArgsStartingAt = invocation.ArgumentList.Arguments.Count.StartIndexForSequentialArgumentsRemoval(removals);

      // Kept in a property because ExtraSourceCodeRangeToCleanup reads the argument list and its
      // comma tokens from it.
      Invocation = invocation;
      WrapStatementsInBlockIfNeeded(invocation.Expression);

      // The nearest construct in front of which a hoisted argument can be placed; its start is
      // where RemoveArgumentKeepingPossibleSideEffects moves argument expressions.
      var callingContext = invocation.FirstAncestorOrSelf<SyntaxNode>(ancestor =>
      {
        switch (ancestor.Kind())
        {
          case SyntaxKind.MethodDeclaration:
          case SyntaxKind.PropertyDeclaration:
          case SyntaxKind.ConstructorDeclaration:
          case SyntaxKind.DestructorDeclaration:
          case SyntaxKind.VariableDeclaration:
          case SyntaxKind.ExpressionStatement:
          case SyntaxKind.ReturnStatement:
          case SyntaxKind.YieldReturnStatement:
          case SyntaxKind.IfStatement:
          case SyntaxKind.ForEachStatement:
          case SyntaxKind.SwitchStatement:
          case SyntaxKind.ConditionalExpression:
          case SyntaxKind.CoalesceExpression:
            return true;
          default:
            return false;
        }
      });

      var callingContextKind = callingContext.Kind();
      // When the nearest context is a member declaration, there is no statement to put a local
      // declaration in front of. Inside ?: or ??, an argument may be evaluated only conditionally,
      // so hoisting it would change when it runs. Such arguments are commented out instead.
      var commentOutParamsWithPossibleSideEffect =
        callingContextKind == SyntaxKind.PropertyDeclaration
        || callingContextKind == SyntaxKind.MethodDeclaration
        || callingContextKind == SyntaxKind.ConstructorDeclaration
        || callingContextKind == SyntaxKind.DestructorDeclaration
        || callingContextKind == SyntaxKind.CoalesceExpression
        || callingContextKind == SyntaxKind.ConditionalExpression;

      var insertLocation = callingContext.AsSourceRange().Start;

      // Every edit is recorded against the unchanged syntax tree, so each index refers to the
      // argument's original position, whatever was removed before it.
      foreach (var argumentIndex in removals)
      {
				RemoveArgument(insertLocation, invocation.ArgumentList, argumentIndex, methodName, commentOutParamsWithPossibleSideEffect);
      }
    }

    /// <summary>
    /// A hoisted local must be in the same scope as the statement it precedes, so a brace-less
    /// embedded statement gets braces. For example, `if (c) Foo(Bar());` gets braces around
    /// `Foo(Bar());`, and the declaration inserted before that expression statement lands inside
    /// them.
    /// </summary>
    private void WrapStatementsInBlockIfNeeded(SyntaxNode statementToWrap)
    {
      // Climbs to the nearest enclosing statement of one of these kinds. Reaching null means there
      // is none, and nothing is wrapped.
      while (statementToWrap != null
        && !statementToWrap.IsKind(SyntaxKind.ExpressionStatement)
        && !statementToWrap.IsKind(SyntaxKind.LocalDeclarationStatement)
        && !statementToWrap.IsKind(SyntaxKind.IfStatement)
        && !statementToWrap.IsKind(SyntaxKind.ReturnStatement)
        && !statementToWrap.IsKind(SyntaxKind.ForEachStatement)
        && !statementToWrap.IsKind(SyntaxKind.SwitchStatement)
        && !statementToWrap.IsKind(SyntaxKind.YieldReturnStatement))
      {
        statementToWrap = statementToWrap.Parent;
      }

      if (statementToWrap == null)
        return;

			// A statement that already sits in a block or directly in a switch section can take a
			// declaration in front of it without braces.
			if (statementToWrap.Parent.IsKind(SyntaxKind.Block) || statementToWrap.Parent.IsKind(SyntaxKind.SwitchSection))
				return;

      var range = statementToWrap.AsSourceRange();
      // The opening brace goes one column before the statement's start and the closing brace one
      // column after its end.
      UpdateCollector.Insert(new SourcePosition(range.Start.Line, range.Start.Column - 1), " {");
      UpdateCollector.Insert(new SourcePosition(range.End.Line, range.End.Column + 1), " }");
    }


    public int RemovingAllArgsStartingAt { get; private set; }

    public InvocationExpressionSyntax Invocation { get; set; }

    /// <summary>
    /// Chooses one of three strategies. Arguments without side effects are deleted. Others are
    /// commented out where hoisting is not possible. Otherwise they are moved into a local before
    /// the calling context, so they are still evaluated.
    /// </summary>
    private void RemoveArgument(SourcePosition insertLocation, ArgumentListSyntax arguments, int argIndexToRemove, string baseName, bool commentOutParamsWithPossibleSideEffect)
    {
      var argToRemove = arguments.Arguments.ElementAt(argIndexToRemove);

      if (HasNoSideEffect(argToRemove))
      {
        RemoveSideEffectFreeArgument(argIndexToRemove, argToRemove, arguments);
      }
			else if (commentOutParamsWithPossibleSideEffect) CommentOutArgument (argToRemove, arguments, argIndexToRemove);
			else RemoveArgumentKeepingPossibleSideEffects(argToRemove, arguments.Arguments.Count, argIndexToRemove, baseName, insertLocation);
    }

		void CommentOutArgument (ArgumentSyntax toBeRemoved, ArgumentListSyntax arguments, int toBeRemovedIndex)
		{
			// The argument list's child tokens are '(' followed by the commas, so token i is the
			// comma before argument i. In Foo(a, b), removing b spans ", b", while removing a
			// spans from a up to just before b, which covers "a, " including its trailing comma.
			var removeRange = toBeRemoved == arguments.Arguments.First() ? toBeRemoved.AsSourceRange().Start : arguments.ChildTokens ().ElementAt (toBeRemovedIndex).AsSourceRange().Start;
			var end = toBeRemoved.AsSourceRange().End;

			if(toBeRemoved == arguments.Arguments.First() && toBeRemoved != arguments.Arguments.Last()) {
				var nextPosition = arguments.Arguments.ElementAt (toBeRemovedIndex + 1).AsSourcePosition();
				end = new SourcePosition (nextPosition.Line, nextPosition.Column - 1);
			}

			// The argument text stays in the source as a comment, so it is no longer evaluated but
			// remains visible.
			UpdateCollector.Insert(removeRange, "/*APIUpdater: ");
			UpdateCollector.Insert(new SourcePosition(end.Line, end.Column + 1), "*/");
		}

		void RemoveSideEffectFreeArgument(int toBeRemovedIndex, ArgumentSyntax toBeRemoved, ArgumentListSyntax arguments)
		{
			// Uses the same range as CommentOutArgument, but the text is deleted instead of
			// commented.
			var removeRange = toBeRemoved == arguments.Arguments.First() ? toBeRemoved.AsSourceRange().Start : arguments.ChildTokens ().ElementAt (toBeRemovedIndex).AsSourceRange().Start;
			var end = toBeRemoved.AsSourceRange().End;

			if(toBeRemoved == arguments.Arguments.First() && toBeRemoved != arguments.Arguments.Last()) {
				var nextPosition = arguments.Arguments.ElementAt (toBeRemovedIndex + 1).AsSourcePosition();
				end = new SourcePosition (nextPosition.Line, nextPosition.Column - 1);
			}

			UpdateCollector.Remove(new SourceRange(removeRange, end));
		}

    /// <summary>
    /// Example: with Foo(x, Bar()) inside statement S, removing argument 1 produces `var
    /// &lt;name&gt; = Bar(); S` with the call left as Foo(x), so Bar still runs once, just before
    /// the statement; RemoveArgumentSeparator drops the comma.
    /// </summary>
    private void RemoveArgumentKeepingPossibleSideEffects(ArgumentSyntax argToRemove, int argumentCount, int argIndexToRemove, string name, SourcePosition position)
    {
      var range = argToRemove.GetLocation().GetLineSpan().AsSourceRange();
      range = new SourceRange(range.Start, new SourcePosition(range.End.Line, range.End.Column + 1));

      // The name is built from the method name and the argument's start line and column.
      var newVariableName = UniqueNameProvider.Instance.MakeName(name, range.Start.Line, range.Start.Column);

      var move = UpdateCollector.Move(range, position);
      move.InclusiveRange = false;
      UpdateCollector.Insert(range.Start, $"var {newVariableName} = ");
      UpdateCollector.Insert(range.End, "; ");

      RemoveArgumentSeparator(argToRemove, argumentCount, argIndexToRemove);
    }

    private void RemoveArgumentSeparator(ArgumentSyntax argToRemove, int argumentCount, int argIndexToRemove)
    {
      if (HasNoSeparatorLeftToRemove(argumentCount, argIndexToRemove))
        return;

      var sourceCodeRangeToCleanUp = ExtraSourceCodeRangeToCleanup(argToRemove, argumentCount, argIndexToRemove);

      UpdateCollector.Remove(sourceCodeRangeToCleanUp);
    }

    /// <summary>
    /// No comma needs cleanup when the call has a single argument. None is needed either for
    /// argument 0 when removals start at 0, because removing each later argument already takes the
    /// comma before it.
    /// </summary>
    private bool HasNoSeparatorLeftToRemove(int argumentCount, int index)
    {
      return argumentCount == 1 || (index == RemovingAllArgsStartingAt && index == 0);
    }

    private SourceRange ExtraSourceCodeRangeToCleanup(ArgumentSyntax argToRemove, int argumentCount, int argIndexToRemove)
    {
      // For a later argument the comma before it is removed; for argument 0, the comma after it is
      // removed, up to the next argument.
      if (argIndexToRemove > 0)
      {
        return RangeFromPreviousParameterTo(argToRemove, argIndexToRemove);
      }
      // The fallback to the argument's own end applies only when it is the last argument.
      var end = argIndexToRemove + 1 < argumentCount
        ? Invocation.ArgumentList.Arguments.ElementAt(argIndexToRemove + 1).GetLocation().GetLineSpan().StartLinePosition.AsSourcePositionOffsetedByOne()
        : Invocation.ArgumentList.Arguments.ElementAt(argIndexToRemove).GetLocation().GetLineSpan().EndLinePosition.AsSourcePositionOffsetedByOne();
      // Child token index + 1 is the comma after argument index, because '(' is token 0.
      var start = Invocation.ArgumentList.ChildTokens().ElementAt(argIndexToRemove + 1).AsSourceRange().Start;

      return new SourceRange(start, end);
    }

    private SourceRange RangeFromPreviousParameterTo(ArgumentSyntax argToRemove, int index)
    {
      // Token index is the comma before the argument. The range runs from that comma to one column
      // before the argument's start, which removes ", " in Foo(x, Bar()).
      var range = Invocation.ArgumentList.ChildTokens().ElementAt(index).AsSourceRange();
      var argToRemoveStart = argToRemove.AsSourcePosition();
      var split = new SourcePosition(argToRemoveStart.Line, argToRemoveStart.Column - 1);
      return new SourceRange(range.Start, split);
    }

    /// <summary>
    /// Literals and reads of locals, parameters or fields count as free of side effects. Anything
    /// else, including property reads and method calls, is treated as possibly having side effects.
    /// </summary>
    private bool HasNoSideEffect(ArgumentSyntax argument)
    {
      if (argument.Expression is LiteralExpressionSyntax) return true;

      var expressionInfo = SymbolInfoFor(argument.Expression);

      return expressionInfo.Symbol != null
        && (expressionInfo.Symbol.Kind == SymbolKind.Local
        || expressionInfo.Symbol.Kind == SymbolKind.Parameter
        || expressionInfo.Symbol.Kind == SymbolKind.Field);
    }
  }
}
