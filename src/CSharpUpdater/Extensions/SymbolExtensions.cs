/*
 * Maps Roslyn symbols onto the configuration's TypeReferenceSpec and MemberReferenceSpec shapes
 * and searches type members. Type specs are built recursively: arrays reuse their element spec,
 * nested types chain through DeclaringType, and generic arguments become qualified-name strings.
 */
using System.Linq;
using APIUpdater.Framework.Configuration;
using Microsoft.CodeAnalysis;

namespace CSharpUpdater.Extensions
{
	static class SymbolExtensions
	{
		public static IMethodSymbol FindMethod(this ITypeSymbol type, System.Func<IMethodSymbol, bool> predicate)
		{
			// SingleOrDefault throws when more than one method matches and returns null when none
			// does.
			return type.GetMembers().Where(member => member.Kind == SymbolKind.Method).Cast<IMethodSymbol>().SingleOrDefault(predicate);
		}

		public static bool IsSameOrSubTypeOf(this ITypeSymbol type, TypeReferenceSpec candidateBaseType)
		{
			// Walks from type itself up the base-type chain, so a match on type or any ancestor
			// returns true, and interfaces are never checked.
			for (; type != null; type = type.BaseType) {
				if (candidateBaseType.Matches (type.AsTypeReferenceSpec ()))
					return true;
			}
			return false;
		}

		public static MemberReferenceSpec AsMemberReferenceSpec(this ISymbol self)
		{
			return self.Accept(MemberSymbolToMemberReferenceSpecVisitor.Instance);
		}

		public static TypeReferenceSpec AsTypeReferenceSpec(this ISymbol self)
		{
			var type = self as ITypeSymbol;
			if (type == null)
				return null;

			return AsTypeReferenceSpec(type);
		}

		public static TypeReferenceSpec AsTypeReferenceSpec (this ITypeSymbol self)
		{
			var arraySymbol = self as IArrayTypeSymbol;
			if (arraySymbol != null) {
				var spec = AsTypeReferenceSpec(arraySymbol.ElementType);
				// Rank and nesting are not kept, so int[], int[,] and int[][] all give an int spec
				// with IsArray set.
				spec.IsArray = true;
				return spec;
			}

			// Only top-level types carry a namespace. Nested types get null here and reach their
			// namespace through DeclaringType, and the global namespace also yields null.
			var typeReferenceSpec = new TypeReferenceSpec(null, self.ContainingType == null ? self.ContainingNamespace.NamespaceNameOrNull() : null, self.Name) {
				GenericArguments = GenericArgumentsFor(self)
			};
			if (self.Kind != SymbolKind.TypeParameter && self.ContainingType != null)
				typeReferenceSpec.DeclaringType = AsTypeReferenceSpec(self.ContainingType);
			return typeReferenceSpec;
		}

		public static string NamespaceNameOrNull(this INamespaceSymbol ns)
		{
			if (ns == null)
				return null;
			return ns.IsGlobalNamespace ? null : ns.ToDisplayString();
		}

		private static System.Collections.Generic.IList<string> GenericArgumentsFor(ITypeSymbol type)
		{
			var namedTypeSymbol = type as INamedTypeSymbol;
			if (namedTypeSymbol == null)
				return null;
			return namedTypeSymbol.TypeArguments.Select(ta => ta.AsTypeReferenceSpec().QualifiedName).ToList();
		}
	}
}
