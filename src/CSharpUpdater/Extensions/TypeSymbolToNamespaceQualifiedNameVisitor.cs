/*
 * Builds namespace-qualified type names by recursion: a named type prepends its namespace chain,
 * each namespace adds its name and a dot, and the global namespace ends the chain with an empty
 * string.
 */
using Microsoft.CodeAnalysis;

namespace CSharpUpdater.Extensions
{
	class TypeSymbolToNamespaceQualifiedNameVisitor : SymbolVisitor<string>
    {
		public static readonly TypeSymbolToNamespaceQualifiedNameVisitor Instance = new TypeSymbolToNamespaceQualifiedNameVisitor();

		public override string VisitPointerType(IPointerTypeSymbol symbol)
	    {
		   return symbol.PointedAtType.Accept(this) + " *";
	    }

		public override string VisitArrayType(IArrayTypeSymbol symbol)
		{
			var result = symbol.ElementType.Accept(this);
			// Adds one comma fewer than the rank, so rank 1 gives "[]" and rank 2 gives "[,]".
			result += "[" + new string(',', symbol.Rank - 1) + "]";
			return result;
		}

		public override string VisitNamedType(INamedTypeSymbol symbol)
		{
			// Containing types and generic arguments are left out, e.g. List<int> gives
			// "System.Collections.Generic.List".
			return symbol.ContainingNamespace.Accept(this) + symbol.Name;
		}

		public override string VisitNamespace(INamespaceSymbol symbol)
	    {
			if (symbol.IsGlobalNamespace)
				return string.Empty;

			return symbol.ContainingNamespace.Accept(this) + symbol.Name + ".";
	    }

		public override string VisitTypeParameter(ITypeParameterSymbol symbol)
		{
			return symbol.Name;
		}
	}
}
