/*
 * Converts Roslyn syntax locations into SourcePosition and SourceRange values with one-based
 * lines, and every range overload passes through the private AsSourceRange that takes two line
 * spans.
 */
using APIUpdater.Framework.Core.Replacements;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;

namespace CSharpUpdater.Extensions
{
	static class ExpressionSyntaxExtensions
    {
		public static SourceRange AsSourceRange(this SyntaxNode expression)
		{
			return AsSourceRange(expression, expression);
		}

		public static SourceRange AsSourceRange(this SyntaxNode startNode, SyntaxNode endNode)
		{
			return AsSourceRange(startNode.GetLocation().GetLineSpan(), endNode.GetLocation().GetLineSpan());
		}

	    public static SourcePosition AsSourcePosition(this SyntaxNode expression)
	    {
		    var location = expression.GetLocation();
			var span = location.GetLineSpan();
		    return new SourcePosition(span.StartLinePosition.Line + 1, span.StartLinePosition.Character + 1);
		}

		public static SourceRange AsSourceRangeWithExplicitEndLocation(this SyntaxNode startNode, SyntaxToken endToken)
		{
		    return AsSourceRange(startNode.GetLocation().GetLineSpan(), endToken.GetLocation().GetLineSpan());
	    }

		public static SourceRange AsSourceRange(this SyntaxToken token)
		{
			var lineSpan = token.GetLocation().GetLineSpan();
			return AsSourceRange(lineSpan, lineSpan);
		}

		public static SourceRange AsSourceRange(this FileLinePositionSpan lineSpan)
		{
			return AsSourceRange(lineSpan, lineSpan);
		}

		public static string PathAndLocation(this SyntaxNode node)
		{
			var location = node.GetLocation();
			var span = location.GetLineSpan();
			// Produces "path (line,column)" with the same one-based numbering, e.g. "Foo.cs
			// (3,9)".
			return string.Format("{0} ({1},{2})", span.Path, span.StartLinePosition.Line + 1, span.StartLinePosition.Character + 1);
		}

		private static SourceRange AsSourceRange(FileLinePositionSpan startSpan, FileLinePositionSpan endSpan)
		{
			// The range runs from the start of startSpan to the end of endSpan, so it can cover a
			// run of several nodes.
			var start = new SourcePosition(startSpan.StartLinePosition.Line + 1, startSpan.StartLinePosition.Character + 1);
			// The end character is not incremented because a zero-based exclusive end equals the
			// one-based inclusive last column: a token on characters 4 to 6 gives columns 5 to 7.
			var end = new SourcePosition(endSpan.EndLinePosition.Line + 1, endSpan.EndLinePosition.Character);
			return new SourceRange(start, end);
		}
	}
}
