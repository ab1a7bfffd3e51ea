/*
 * Tests bracket matching in EditorCommandService on AvalonEdit TextDocuments, and tests
 * BracketPairTracker. The tracker's scan results are posted through a supplied action rather than
 * a WPF dispatcher, so each test decides when results are applied.
 */
using ICSharpCode.AvalonEdit.Document;
using NotepadPlusPlusClone.Helpers;
using NotepadPlusPlusClone.Services;

namespace NotepadPlusPlusClone.Tests
{
    public class BracketMatchingTests
    {
        private readonly EditorCommandService _service = new();

        [Fact]
        public void MatchingBracket_SkipsNestedBracketsAndStrings()
        {
            // Scanning from the '(' at offset 1 must skip the nested "[1]" and the ')' inside the
            // string literal at offset 9. It stops at the real ')' at offset 11, so the ')' after
            // // is never reached.
            var document = new TextDocument("f(a[1], \")\") // )\n{ }");

            Assert.True(_service.TryFindMatchingBracketOffset(document, 1, out int match));
            Assert.Equal(11, match);
        }

        [Fact]
        public void MatchingBracket_FromCaretJustAfterClosingBracket()
        {
            var document = new TextDocument("x = {\r\n  [a]\r\n}");

            // With the caret at the end, just after the closing '}', the search goes backward over
            // the nested "[a]" to the '{' at offset 4.
            Assert.True(_service.TryFindMatchingBracketOffset(document, document.TextLength, out int match));
            Assert.Equal(4, match);
        }

        [Fact]
        public void UnmatchedBracket_HasNoMatch()
        {
            // The inner pair takes the only ')', so the outer '(' at offset 0 has no partner and
            // the out value is -1.
            var document = new TextDocument("(()");

            Assert.False(_service.TryFindMatchingBracketOffset(document, 0, out int match));
            Assert.Equal(-1, match);
        }

        [Fact]
        public async Task TrackedPair_SurvivesEditsBeforeTheRescanLands()
        {
            var document = new TextDocument("a{\n b\n}");
            var posted = new List<Action>();
            // Posting into a list defers every scan result; the first scan is awaited and its
            // result applied before any edit, giving the pair (1, 6).
            var tracker = new BracketPairTracker(document, posted.Add);
            await tracker.PendingScan!;
            posted.ForEach(action => action());
            posted.Clear();

            document.Insert(0, "xx");
            document.Insert(document.Text.IndexOf('b'), "yy\n");
            await tracker.PendingScan!; // the new scan's result stays queued: the old index must map through the edits

            // The two-character insert moves '{' from 1 to 3. The "yy\n" inserted before 'b' at
            // offset 6 then moves '}' from 8 to 11, so the mapped pair must be (3, 11).
            int opening = document.Text.IndexOf('{'), closing = document.Text.IndexOf('}');
            Assert.Equal((opening, closing), tracker.FindPairAt(opening));
            Assert.Equal((opening, closing), tracker.FindPairAt(closing));
            Assert.Equal([(opening, closing)], tracker.FindPairsOverlapping(opening + 1, 1));

            // Removing the closing brace invalidates the pair at once; no scan is posted or
            // applied before FindPairAt returns null.
            document.Remove(closing, 1);
            Assert.Null(tracker.FindPairAt(opening));
        }
    }
}

namespace System.Windows.Threading
{
    /// <summary>Lets the linked BracketPairTracker compile without WPF; the tests use its constructor that takes the post action.</summary>
    internal sealed class Dispatcher
    {
        /// <summary>
        /// Both members throw, so any path that reaches this dispatcher fails the test instead of
        /// hanging.
        /// </summary>
        public static Dispatcher CurrentDispatcher => throw new PlatformNotSupportedException();

        public void BeginInvoke(Action action) => throw new PlatformNotSupportedException();
    }
}
