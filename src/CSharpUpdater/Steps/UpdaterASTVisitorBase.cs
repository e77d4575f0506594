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

namespace CSharpUpdater.Steps
{
	/// <summary>
	/// Node depth: only nodes are walked, never tokens or trivia.
	/// </summary>
	class UpdaterASTVisitorBase : CSharpSyntaxWalker
	{
		private SemanticModel _semanticModel;

		public bool RequiresAnotherPass;
		protected CSharpUpdaterContext UpdaterContext;

		internal UpdaterASTVisitorBase(CSharpUpdaterContext context) : base(SyntaxWalkerDepth.Node)
		{
			Usings = new HashSet<string>();
			UpdaterContext = context;
		}

		public override void VisitUsingDirective(UsingDirectiveSyntax node)
		{
			base.VisitUsingDirective(node);
			// Records the imported name as written. For an alias directive, only the target is
			// kept, not the alias.
			Usings.Add(node.Name.ToString());
		}

		protected SymbolInfo TypeSymbolInfoFor(ExpressionSyntax expression)
		{
			return SymbolInfoFor(expression, reportFailuresIfNotAMember: false);
		}

		protected SymbolInfo SymbolInfoFor(ExpressionSyntax expression)
		{
			return SymbolInfoFor(expression, reportFailuresIfNotAMember: true);
		}

		private SymbolInfo SymbolInfoFor(ExpressionSyntax expression, bool reportFailuresIfNotAMember)
		{
			var semanticModel = GetSemanticModel(expression.SyntaxTree);
			var symbolInfo = semanticModel.GetSymbolInfo(expression);
			if (reportFailuresIfNotAMember) ReportIfResolutionFailed(symbolInfo, expression);
			return symbolInfo;
		}

		protected SemanticModel GetSemanticModel(SyntaxTree syntaxTree)
		{
			// The model is built for the first tree passed in and then reused, so an instance must
			// only walk one syntax tree.
			if (_semanticModel == null)
				_semanticModel = Compilation.GetSemanticModel(syntaxTree);
			return _semanticModel;
		}

		private void ReportIfResolutionFailed(SymbolInfo symbolInfo, ExpressionSyntax expression)
		{
			//Checking only IdentifierName, AliasQualifiedName and QualifiedName
			if (!expression.IsKind(SyntaxKind.IdentifierName) &&
			    !expression.IsKind(SyntaxKind.AliasQualifiedName) &&
			    !expression.IsKind(SyntaxKind.QualifiedName)) return;

			// Overload failures and inaccessible members still have candidates and are not treated
			// as unresolved names.
			if (symbolInfo.Symbol != null || symbolInfo.CandidateReason == CandidateReason.OverloadResolutionFailure || symbolInfo.CandidateReason == CandidateReason.Inaccessible) return;

			//this is the nameof identifier itself, so no update will be lost because of this.
			if (expression.IsKind(SyntaxKind.IdentifierName) &&
			    expression.Parent.IsKind(SyntaxKind.InvocationExpression) &&
			    ((IdentifierNameSyntax) expression).Identifier.ValueText == "nameof")
				return;
			// Anything inside the argument list of nameof(...) is skipped as well.
			var invocationExpressionSyntax = expression.FirstAncestorOrSelf<InvocationExpressionSyntax>();
			if (invocationExpressionSyntax != null &&
			    invocationExpressionSyntax.ArgumentList.Contains(expression) &&
			    invocationExpressionSyntax.Expression.IsKind(SyntaxKind.IdentifierName) &&
			    ((IdentifierNameSyntax) invocationExpressionSyntax.Expression).Identifier.ValueText == "nameof")
				return;

			// Relies on _semanticModel already being set by GetSemanticModel at the start of
			// SymbolInfoFor.
			if (RoslynResolutionFailureHelper.HasReferencesToObsoleteMembers(expression, UpdaterContext, _semanticModel))
				return;

			UpdaterContext.Listener.Log(LogLevel.Error, "Failed to resolve '{0}' expression : {1}. This may cause expected updates to not be applied.", expression, expression.PathAndLocation());
		}

		protected HashSet<string> Usings { get; private set; }

		protected ConfigurationProvider Configuration
		{
			get { return UpdaterContext.Configuration; }
		}

		protected IUpdateCollector<object> UpdateCollector
		{
			get {return UpdaterContext.Collector;}
		}

		protected CSharpCompilation Compilation
		{
			get { return UpdaterContext.Compilation; }
		}
	}

	/// <summary>
	/// Decides whether an expression involves a member whose Obsolete message contains
	/// "(UnityUpgradable)". Resolution failures in such expressions are not logged.
	/// </summary>
	class RoslynResolutionFailureHelper : CSharpSyntaxVisitor<bool>
	{
		private readonly SemanticModel _semanticModel;
		/// <summary>
		/// Identifiers visit their parent and parents visit their children, so this set ends the
		/// recursion.
		/// </summary>
		private readonly ISet<ExpressionSyntax> seen;

		private RoslynResolutionFailureHelper(SemanticModel semanticModel)
		{
			_semanticModel = semanticModel;
			seen = new HashSet<ExpressionSyntax>();
		}

		public static bool HasReferencesToObsoleteMembers(ExpressionSyntax node, CSharpUpdaterContext context, SemanticModel semanticModel)
		{
			return node.Accept(new RoslynResolutionFailureHelper(semanticModel));
		}

		public override bool VisitInvocationExpression(InvocationExpressionSyntax node)
		{
			// A repeat visit adds nothing, so it reports no obsolete member.
			if (AlreadyVisited(node))
				return false;

			//this will be true when the invocation is on an ordinary method
			return IsMemberMarkedAsObsolete(node.Expression) ||
			       //otherwise we want to visit the invocation expression
			       node.Expression.Accept(this);
		}

		public override bool VisitMemberAccessExpression(MemberAccessExpressionSyntax node)
		{
			if (AlreadyVisited(node))
				return false;

			if (IsMemberMarkedAsObsolete(node.Expression))
				return true;

			//this will be true when the invocation expression called on an ordinary Method
			if (IsMemberMarkedAsObsolete(node.Name))
				return true;

			//otherwise there's nothing we found.. so we just want to visit further and see if the expression has any
			// references to some member that the we might be interested. ( e.g. isometric().GetComponent().Obsolete())
			return node.Expression.Accept(this);
		}

		public override bool VisitMemberBindingExpression(MemberBindingExpressionSyntax node)
		{
			//This is used for conditional access expressions (_.gameObject?.myScript) when a property is accessed for instance. GH #281
			//Just visit the parent node. It's educated guess as we don't know what implications accessing a property has
			//might have.
			return ((ExpressionSyntax) node.Parent).Accept(this);
		}

		public override bool VisitConditionalAccessExpression(ConditionalAccessExpressionSyntax node)
		{
			//This is used for conditional access expressions (_.gameObject?.myScript) when a method is called for instance. GH #281
			return IsMemberMarkedAsObsolete(node.Expression) || IsMemberMarkedAsObsolete(node.WhenNotNull);
		}

		public override bool VisitIdentifierName(IdentifierNameSyntax node)
		{
			//Not seeing any way to use var in a obsolete statement inside an attribute, but let's be safe.
			if (node.IsVar) return true;
			if (AlreadyVisited(node))
				return false;

			//If the identifier is already in some expression that we are visiting,
			//we will visit that expression. None of these should really apply
			//then though, so let's ignore it.
			//If we don't have it, then we want to visit the parent expression as well
			if (!seen.Contains(node.Parent))
			{
				// When the parent is an expression, its result replaces the check on this
				// identifier alone.
				var visitResult = VisitParentAsExpression(node);
				if (visitResult.HasValue)
					return visitResult.Value;
			}

			return IsMemberMarkedAsObsolete(node);
		}

		private bool? VisitParentAsExpression(IdentifierNameSyntax node)
		{
			var expression = node.Parent as ExpressionSyntax;

			//visiting expression
			if (expression != null)
				return expression.Accept(this);
			// Null when the parent is not an expression, so the identifier itself is checked.
			return null;
		}

		private bool IsMemberMarkedAsObsolete(SyntaxNode expression)
		{
			var element = _semanticModel.GetSymbolInfo(expression);

			//no symbol we need to check this.
			if (element.Symbol == null)
				return false;

			return ContainsAttribute<ObsoleteAttribute>(element.Symbol.GetAttributes());
		}

		private static bool ContainsAttribute<T>(IEnumerable<AttributeData> attributes)
		{
			// Matches by full name, and only with the two-argument constructor whose message
			// contains "(UnityUpgradable)". A one-argument Obsolete never counts.
			var obsoleteType = typeof(T);
			return attributes.Any(attr =>
				attr.AttributeClass.ToDisplayString() == obsoleteType.FullName
				&& attr.ConstructorArguments.Length == 2
				&& attr.ConstructorArguments[0].Value.ToString().Contains("(UnityUpgradable)"));
		}

		private bool AlreadyVisited(ExpressionSyntax expression)
		{
			// The first call marks the node and returns false, and later calls return true.
			if (seen.Contains(expression))
				return true;

			seen.Add(expression);
			return false;
		}
	}
}
