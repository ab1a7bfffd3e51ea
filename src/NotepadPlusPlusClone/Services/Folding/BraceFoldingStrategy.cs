using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Folding;

namespace NotepadPlusPlusClone.Services.Folding;

/// <summary>
/// Folds each { ... } block that closes on a later line, for the brace languages; braces inside
/// strings and comments are skipped the way bracket matching skips them.
/// </summary>
public sealed class BraceFoldingStrategy
{
    public void UpdateFoldings(FoldingManager manager, TextDocument document)
    {
        var foldings = BracketScanner.ScanPairs(document.CreateReader(), CancellationToken.None)
            .Where(pair => pair.IsMultiLine && document.GetCharAt(pair.OpeningOffset) == '{')
            .Select(pair => new NewFolding(pair.OpeningOffset, pair.ClosingOffset + 1))
            .OrderBy(folding => folding.StartOffset);
        manager.UpdateFoldings(foldings, -1);
    }
}
