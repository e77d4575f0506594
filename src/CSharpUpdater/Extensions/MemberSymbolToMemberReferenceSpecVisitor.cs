/*
 * Turns method, field, property and event symbols into a MemberReferenceSpec holding the
 * containing type, name and result type, plus parameters and generic arguments for methods. Other
 * symbol kinds get the base visitor's default result. One shared Instance serves every call
 * because the visitor keeps no state.
 */
using System.Linq;
using APIUpdater.Framework.Configuration;
using Microsoft.CodeAnalysis;

namespace CSharpUpdater.Extensions
{
	class MemberSymbolToMemberReferenceSpecVisitor : SymbolVisitor<MemberReferenceSpec>
	{
		public static readonly MemberSymbolToMemberReferenceSpecVisitor Instance = new MemberSymbolToMemberReferenceSpecVisitor();

		public override MemberReferenceSpec VisitMethod(IMethodSymbol m)
		{
			// Using the original definition makes parameter types read as declared, e.g. T rather
			// than int for a member of List<int>.
			m = m.OriginalDefinition;
			var p = m.Parameters.Select(up =>
				{
					var spec = up.Type.AsTypeReferenceSpec();
					// Any ref kind other than None sets IsRef, so ref, out and in parameters are
					// treated alike.
					if (up.RefKind != RefKind.None)
						spec.IsRef = true;
					return spec;
				}
			).ToList();

			//this is required because roslyn gives us a back an extension method with a method signature that actually no longer
			//has the `this` modifier 
			if (m.IsExtensionMethod && m.MethodKind == MethodKind.ReducedExtension)
			{
				p.Insert(0, m.ReceiverType.AsTypeReferenceSpec());
			}

			// GenericArguments records only type-argument names, e.g. "T" for a generic method
			// definition.
			m = m.ConstructedFrom;
			return new MemberReferenceSpec(m.ContainingType.AsTypeReferenceSpec(), m.Name, m.ReturnType.AsTypeReferenceSpec(), true, p.ToArray()) {
				GenericArguments = m.TypeArguments.Select(tp => tp.Name).ToList()
			};
		}

		public override MemberReferenceSpec VisitField(IFieldSymbol symbol)
		{
			return new MemberReferenceSpec(symbol.ContainingType.AsTypeReferenceSpec(), symbol.Name, symbol.Type.AsTypeReferenceSpec(), isMethod: false);
		}

		public override MemberReferenceSpec VisitProperty(IPropertySymbol symbol)
		{
			return new MemberReferenceSpec(symbol.ContainingType.AsTypeReferenceSpec(), symbol.Name, symbol.Type.AsTypeReferenceSpec(), isMethod: false);
		}

		public override MemberReferenceSpec VisitEvent(IEventSymbol symbol)
		{
			return new MemberReferenceSpec(symbol.ContainingType.AsTypeReferenceSpec(), symbol.Name, symbol.Type.AsTypeReferenceSpec(), isMethod: false);
		}
	}
}
