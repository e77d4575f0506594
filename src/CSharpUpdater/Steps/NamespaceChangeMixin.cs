/*
 * Finds which configured namespace move applies to a dotted type name and builds the new qualified
 * name. The constructor expands a leading using alias into the aliased name. It then tries each
 * name part from last to first. The split parts and the matched part's index are kept, so
 * Replacement can append any nested type names after the moved type.
 */
using System;
using APIUpdater.Framework.Configuration;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System.Collections.Generic;
using System.Linq;

namespace CSharpUpdater.Steps
{
	public class NamespaceChangeMixin
	{
		readonly IDictionary<string, UsingDirectiveSyntax> aliasedTypes;

		private string[] nameParts;
		private int matchedPartNameIndex;

		public NamespaceChangeMixin (string candidateName, IDictionary<string,UsingDirectiveSyntax> aliasedTypes, IList<MoveToNamespaceConfig> configs)
		{
			this.aliasedTypes = aliasedTypes;
			matchedPartNameIndex = -1;
			Config = SearchConfigInAllTypeNameParts (candidateName, configs);
		}

		public MoveToNamespaceConfig Config { get; }

		public UsingDirectiveSyntax RootAlias { get; private set; }

		public string Replacement {
			get {
				var replacement = (Config.Target + "." + Config.Source.EntityName);

				if (!ConfigurationAppliesToOuterType)
					return replacement;
				
				return replacement + "." + NamePartsStartingAt(matchedPartNameIndex + 1);
			}
		}
		
		/// <summary>
		/// At part i, the prefix length drops by that part plus its dot, so the config's namespace
		/// must equal exactly the text before part i; part 0 accepts any namespace. For
		/// A.B.Outer.Inner (15 chars), Inner gives a prefix length of 9 (A.B.Outer) and Outer gives
		/// 3 (A.B). A config with Namespace A.B, EntityName Outer and Target X.Y matches at index
		/// 2, and Replacement is X.Y.Outer.Inner.
		/// </summary>
		MoveToNamespaceConfig SearchConfigInAllTypeNameParts(string candidateName,IList<MoveToNamespaceConfig> configs)
		{
			MoveToNamespaceConfig matchingConfig = null;
			var partialNames = candidateName;

			nameParts = candidateName.Split('.');

			UsingDirectiveSyntax aliasDirective;

			// Given `using Al = A.B;`, the name Al.Outer is searched as A.B.Outer, and the
			// directive is exposed as RootAlias.
			if (aliasedTypes.TryGetValue (nameParts [0], out aliasDirective)) {
				nameParts = aliasDirective.Name.ToString().Split ('.').Concat (nameParts.Skip (1)).ToArray ();
				partialNames = string.Join (".",nameParts);
				RootAlias = aliasDirective;
			}
			
			var partialNamesLength = partialNames.Length;

			for (var currentNamePart = nameParts.Length - 1; matchingConfig == null && currentNamePart >= 0; currentNamePart--) {
				partialNamesLength -= nameParts[currentNamePart].Length + 1;

				matchingConfig = configs.FirstOrDefault (u =>
					u.Source.EntityName == nameParts [currentNamePart] &&
					(currentNamePart == 0 || (u.Source.Namespace ?? string.Empty).Length == partialNamesLength && string.Compare(u.Source.Namespace ?? string.Empty, 0, partialNames, 0, partialNamesLength) == 0));
				
				// Set after each attempt, and the loop stops on a match, so it holds the index of
				// the matched part.
				matchedPartNameIndex = currentNamePart;
			}

			return matchingConfig;
		}

		string NamePartsStartingAt(int startIndex)
		{
			return string.Join(".", nameParts, startIndex, nameParts.Length - startIndex);
		}

		/// <summary>
		/// True when the match was an enclosing type, in which case the nested names after it must
		/// be appended.
		/// </summary>
		bool ConfigurationAppliesToOuterType { get { return matchedPartNameIndex != nameParts.Length - 1; } }
	}
}
