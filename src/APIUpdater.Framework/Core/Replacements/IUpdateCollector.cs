namespace APIUpdater.Framework.Core.Replacements
{
    /// <summary>
    /// Collects the text updates of one document; positions and ranges are those of the text before any update.
    /// </summary>
    public interface IUpdateCollector<T>
    {
        /// <summary>Puts the text before the character at the position.</summary>
        void Insert(SourcePosition position, string text);

        void Replace(SourceRange range, string text);

        void Remove(SourceRange range);

        /// <summary>Takes the range's characters out and puts them before the character at the position.</summary>
        SourceUpdate Move(SourceRange range, SourcePosition position);
    }

    public class SourceUpdate
    {
        internal SourceUpdate(SourceRange range, SourcePosition position, string text)
        {
            Range = range;
            Position = position;
            Text = text;
            InclusiveRange = true;
        }

        /// <summary>
        /// Whether the range holds its end character; cleared, the range stops before it.
        /// </summary>
        public bool InclusiveRange { get; set; }

        internal SourceRange Range { get; }

        internal SourcePosition Position { get; }

        /// <summary>The text an insert or a replacement puts in; null for a move.</summary>
        internal string Text { get; }

        internal bool IsMove
        {
            get { return Text == null; }
        }

        internal bool IsReplacement
        {
            get { return Text != null && Range.IsValid; }
        }

        // Offsets in the document the update is applied on: the characters it takes ([Start, End)), the last column of
        // its range, where its text goes, and the move that carries it.
        internal int Start, End, EndColumn, Anchor;
        internal SourceUpdate Carrier;
    }
}
