namespace APIUpdater.Framework.Core.Replacements
{
    public abstract class Document
    {
        public abstract string Text { get; }

        /// <summary>
        /// The offset in <see cref="Text"/> of the character at the 1-based line and column; -1 where there is none and mayFail is set.
        /// </summary>
        public abstract int GetOffset(int line, int column, bool mayFail);
    }
}
