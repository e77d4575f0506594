/*
 * Maps zero-based Roslyn line positions to SourcePosition values with one-based lines.
 */
using APIUpdater.Framework.Core.Replacements;
using Microsoft.CodeAnalysis.Text;

namespace CSharpUpdater.Extensions
{
	static class LinePositionExtensions
	{
		/// <summary>
		/// The character is left unshifted, as is done for span ends elsewhere.
		/// </summary>
		public static SourcePosition AsSourcePositionOffsetedByOne(this LinePosition linePosition)
		{
			return new SourcePosition(linePosition.Line + 1, linePosition.Character);
		}

		public static SourcePosition AsSourcePosition(this LinePosition linePosition)
		{
			return new SourcePosition(linePosition.Line + 1, linePosition.Character + 1);
		}
	}
}
