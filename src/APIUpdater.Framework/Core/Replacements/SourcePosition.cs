/*
 * Describes line-and-column positions and inclusive ranges in a document, where a line below 1
 * marks a position or range as invalid.
 */
namespace APIUpdater.Framework.Core.Replacements
{
    /// <summary>
    /// A place in a document: line and column, both 1-based.
    /// </summary>
    public struct SourcePosition
    {
        /// <summary>
        /// The line is 0, so both the ! operator and IsValid treat this position as invalid.
        /// </summary>
        public static readonly SourcePosition Invalid = new SourcePosition(0, 0);

        public SourcePosition(int line, int column)
        {
            Line = line;
            Column = column;
        }

        public int Line { get; }

        public int Column { get; }

        /// <summary>
        /// This is true for any line below 1, whatever the column.
        /// </summary>
        public static bool operator !(SourcePosition position)
        {
            return position.Line < 1;
        }
    }

    /// <summary>
    /// The characters from <see cref="Start"/> through <see cref="End"/>, both included.
    /// </summary>
    public struct SourceRange
    {
        public static readonly SourceRange InvalidRange = new SourceRange(SourcePosition.Invalid, SourcePosition.Invalid);

        public SourceRange(SourcePosition start, SourcePosition end)
        {
            Start = start;
            End = end;
        }

        public SourceRange(int startLine, int startColumn, int endLine, int endColumn)
            : this(new SourcePosition(startLine, startColumn), new SourcePosition(endLine, endColumn))
        {
        }

        public SourcePosition Start { get; }

        public SourcePosition End { get; }

        /// <summary>
        /// Only the lines are checked, so a range with column 0, or one that ends before it starts,
        /// still counts as valid.
        /// </summary>
        public bool IsValid
        {
            get { return Start.Line > 0 && End.Line > 0; }
        }
    }
}
