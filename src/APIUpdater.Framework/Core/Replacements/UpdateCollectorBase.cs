using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using APIUpdater.Framework.Log;

namespace APIUpdater.Framework.Core.Replacements
{
    /// <summary>
    /// Applies the collected updates on a document:
    /// - texts registered for one place come out in the order they were registered;
    /// - a Replace or Remove whose range covers the whole range of an earlier one takes its place; one that overlaps an
    ///   earlier one otherwise is not applied, with a warning;
    /// - a Move takes its characters out and puts them at its position together with every update registered after it
    ///   whose text goes from the range's start through its end column; a Move never carries another Move.
    /// </summary>
    public abstract class UpdateCollectorBase<T> : IUpdateCollector<T>
    {
        private readonly IAPIUpdaterListener listener;

        protected UpdateCollectorBase(IAPIUpdaterListener listener)
        {
            this.listener = listener;
        }

        /// <summary>
        /// Add and ApplyOn always pass default(T), so one list per collector holds every update in
        /// the order it was registered.
        /// </summary>
        protected abstract IList<SourceUpdate> UpdatesFor(T updateId);

        public void Insert(SourcePosition position, string text)
        {
            Add(new SourceUpdate(SourceRange.InvalidRange, position, text));
        }

        public void Replace(SourceRange range, string text)
        {
            Add(new SourceUpdate(range, range.Start, text));
        }

        public void Remove(SourceRange range)
        {
            Replace(range, string.Empty);
        }

        public SourceUpdate Move(SourceRange range, SourcePosition position)
        {
            // A null text marks this update as a move of the range's characters to the position.
            return Add(new SourceUpdate(range, position, null));
        }

        private SourceUpdate Add(SourceUpdate update)
        {
            UpdatesFor(default(T)).Add(update);
            return update;
        }

        public string ApplyOn(Document document)
        {
            var applied = new List<SourceUpdate>();
            foreach (var update in UpdatesFor(default(T)))
            {
                // Anchor is the offset where this update's text is emitted; an invalid position
                // maps to -1.
                update.Anchor = OffsetOf(document, update.Position);
                if (update.Range.IsValid)
                {
                    update.Start = OffsetOf(document, update.Range.Start);
                    update.EndColumn = OffsetOf(document, update.Range.End);
                    // InclusiveRange takes in the character at the end column; the clamp keeps End
                    // within the text so the flag arrays below are never indexed past it.
                    update.End = Math.Min(update.InclusiveRange ? update.EndColumn + 1 : update.EndColumn, document.Text.Length);
                }

                if (update.IsReplacement)
                {
                    Func<SourceUpdate, bool> covered = earlier => earlier.IsReplacement && update.Start <= earlier.Start && earlier.End <= update.End;
                    // Two ranges overlap when each starts before the other ends; earlier
                    // replacements lying wholly inside this one don't block it, they are dropped
                    // below.
                    if (applied.Any(earlier => earlier.IsReplacement && earlier.Start < update.End && update.Start < earlier.End && !covered(earlier)))
                    {
                        listener.Log(LogLevel.Warning, "An update of ({0},{1})-({2},{3}) overlaps an earlier one and is not applied.",
                            update.Range.Start.Line, update.Range.Start.Column, update.Range.End.Line, update.Range.End.Column);
                        continue;
                    }
                    applied.RemoveAll(earlier => covered(earlier));
                }

                // The last move whose range, from start through end column, holds this anchor
                // carries the update; moves are never carried.
                update.Carrier = update.IsMove ? null : applied.LastOrDefault(move => move.IsMove && move.Start <= update.Anchor && update.Anchor <= move.EndColumn);
                applied.Add(update);
            }

            var text = document.Text;
            var removed = new bool[text.Length];
            var moved = new bool[text.Length];
            foreach (var update in applied.Where(u => u.Range.IsValid))
            {
                for (var offset = update.Start; offset < update.End; offset++)
                    (update.IsMove ? moved : removed)[offset] = true;
            }

            var output = new StringBuilder(text.Length);
            Render(output, text, applied.ToLookup(u => u.Anchor), null, 0, text.Length, removed, moved);
            return output.ToString();
        }

        private static void Render(StringBuilder output, string text, ILookup<int, SourceUpdate> updatesByAnchor, SourceUpdate carrier, int from, int to, bool[] removed, bool[] moved)
        {
            // The loop runs through 'to' itself so updates anchored just past the last character
            // are still emitted; only offsets below 'to' add a character.
            for (var offset = from; offset <= to; offset++)
            {
                // Only updates carried by this carrier come out here, so a carried update appears
                // inside its move rather than at its own anchor.
                foreach (var update in updatesByAnchor[offset].Where(u => u.Carrier == carrier))
                {
                    if (update.IsMove)
                        Render(output, text, updatesByAnchor, update, update.Start, update.End, removed, moved);
                    else
                        output.Append(update.Text);
                }

                // Removed characters never appear; moved ones appear only while rendering inside a
                // move.
                if (offset < to && !removed[offset] && (carrier != null || !moved[offset]))
                    output.Append(text[offset]);
            }
        }

        /// <summary>
        /// A position just past the end of the last line is the end of the text; column 0 stands for the character before column 1.
        /// </summary>
        private static int OffsetOf(Document document, SourcePosition position)
        {
            if (!position)
                return -1;

            var offset = document.GetOffset(position.Line, Math.Max(position.Column, 1), true);
            if (offset < 0)
                return document.Text.Length;
            return position.Column < 1 ? offset - 1 : offset;
        }
    }
}
