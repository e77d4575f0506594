/*
 * Finds a type symbol by name, first among the compilation's own declared types and then in each
 * referenced assembly, and returns null if neither finds it.
 */
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace CSharpUpdater.Extensions
{
	static class CompilationExtensionMethods
	{
		public static ITypeSymbol FindTypeDeclarationByName(this CSharpCompilation compilation, string name)
		{
			var ret = compilation.GetSymbolsWithName(candiate => candiate == name, SymbolFilter.Type).Cast<ITypeSymbol>().FirstOrDefault();
			if (ret != null)
				return ret;

			foreach (var reference in compilation.References)
			{
				var referenceSymbol = (IAssemblySymbol)compilation.GetAssemblyOrModuleSymbol(reference);
				// Here name is read as a metadata name such as "System.String", whereas the first
				// lookup compared it with simple names.
				var type = referenceSymbol.GetTypeByMetadataName(name);
				if (type != null)
					return type;
			}

			return null;
		}
	}
}
