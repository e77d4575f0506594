/*
 * Decides whether an expression might contain a type reference that needs rewriting. It walks the
 * expression's syntax and asks the semantic model what its names bind to. The static entry point
 * builds a new evaluator for each call and answers true only for PotentialCandidate. Parentheses,
 * casts and invocations pass the question to an inner node, and member access combines the results
 * for its left side and its name. Any node kind without an override gets the base visitor's
 * default result, default(ValidationResult), which is NoPossibleTypeReference.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System.Linq;

namespace CSharpUpdater.Steps
{
  class CandidateExpressionEvaluator : CSharpSyntaxVisitor<CandidateExpressionEvaluator.ValidationResult>
  {

    /// <summary>
    /// Model used to bind identifier names; it must cover the tree the expression belongs to.
    /// </summary>
    private readonly SemanticModel _semanticModel;

    /// <summary>
    /// Types of valid result.
    /// </summary>
    internal enum ValidationResult
    {
      NoPossibleTypeReference,
      PotentialCandidate,
      PotentialReferenceAsGenericArgument
    }
    #region Static methods
    public static bool HasPotentialTypeReferenceToUpdate(ExpressionSyntax expression, SemanticModel semanticModel)
    {
      var evaluator = new CandidateExpressionEvaluator(semanticModel);
      // PotentialReferenceAsGenericArgument counts as false here; only member access turns it into
      // a candidate.
      return expression.Accept(evaluator) == ValidationResult.PotentialCandidate;
    }

    #endregion

    private CandidateExpressionEvaluator(SemanticModel semanticModel)
    {
      _semanticModel = semanticModel;
    }

    #region Visitor impl

    public override ValidationResult VisitIdentifierName(IdentifierNameSyntax node)
    {
      var symbolInfo = _semanticModel.GetSymbolInfo(node);
      var symbol = symbolInfo.Symbol ?? symbolInfo.CandidateSymbols.FirstOrDefault();
      // A name that binds to nothing, not even a candidate symbol, is kept as a candidate rather
      // than ruled out.
      if (symbol == null) return ValidationResult.PotentialCandidate;

      if (symbol.Kind == SymbolKind.ErrorType || symbol.Kind == SymbolKind.Namespace)
      {
        return ValidationResult.PotentialCandidate;
      }

      // Any other resolved symbol, such as a local, field or method, rules the name out.
      return ValidationResult.NoPossibleTypeReference;
    }

    public override ValidationResult VisitGenericName(GenericNameSyntax node)
    {
      return ValidationResult.PotentialReferenceAsGenericArgument;
    }

    public override ValidationResult VisitTypeOfExpression(TypeOfExpressionSyntax node)
    {
      return ValidationResult.PotentialCandidate;
    }

    public override ValidationResult VisitBinaryExpression(BinaryExpressionSyntax node)
    {
      // can be 'is' or 'as' - in both cases type rename should happen at the end of the expression
      if (node.IsKind(SyntaxKind.AsExpression) || node.IsKind(SyntaxKind.IsExpression))
      {
        return ValidationResult.PotentialCandidate;
      }

      return ValidationResult.NoPossibleTypeReference;
    }

    public override ValidationResult VisitDefaultExpression(DefaultExpressionSyntax node)
    {
      // default(Foo) should be rename
      return ValidationResult.PotentialCandidate;
    }

    public override ValidationResult VisitParenthesizedExpression(ParenthesizedExpressionSyntax node)
    {
      return node.Expression.Accept(this);
    }

    public override ValidationResult VisitCastExpression(CastExpressionSyntax node)
    {
      // Only the target type of the cast is judged; the operand being cast is never visited.
      return node.Type.Accept(this);
    }

    /// <summary>
    /// For `x.Foo&lt;T&gt;` where `x` is a local, the left side gives NoPossibleTypeReference and
    /// the generic name turns the result into PotentialCandidate. `x.Bar` stays
    /// NoPossibleTypeReference. Any other result from the left side makes the whole access a
    /// candidate.
    /// </summary>
    public override ValidationResult VisitMemberAccessExpression(MemberAccessExpressionSyntax node)
    {
      // if the evaluation of the tip of the tree shows that no breaking changes can be there we can safely bypass everything
      if (node.Expression.Accept(this) == ValidationResult.NoPossibleTypeReference) return node.Name.Accept(this) == ValidationResult.PotentialReferenceAsGenericArgument ? ValidationResult.PotentialCandidate : ValidationResult.NoPossibleTypeReference;
      return ValidationResult.PotentialCandidate;
    }

    public override ValidationResult VisitInvocationExpression(InvocationExpressionSyntax node)
    {
      // Only the called expression is judged; the arguments are not visited.
      return node.Expression.Accept(this);
    }

    #endregion
  }
}
