// Stand-in for AvalonEdit's folding (the AvalonEdit package can't be had here), written from the project's
// callers: the manager keeps the list of foldings; nothing is folded on screen and no fold margin is drawn.
using System.Xml;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Folding;

public class NewFolding
{
    public NewFolding() { }

    public NewFolding(int startOffset, int endOffset) => (StartOffset, EndOffset) = (startOffset, endOffset);

    public int StartOffset { get; set; }
    public int EndOffset { get; set; }
    public string? Name { get; set; }
}

/// <summary>The foldings of one text area; installed as the text view's <see cref="FoldingManager"/> service.</summary>
public class FoldingManager
{
    private readonly TextView _textView;

    private FoldingManager(TextView textView) => _textView = textView;

    internal IReadOnlyList<NewFolding> Foldings { get; private set; } = [];

    public static FoldingManager Install(TextArea textArea)
    {
        var manager = new FoldingManager(textArea.TextView);
        textArea.TextView.Services.AddService(typeof(FoldingManager), manager);
        return manager;
    }

    public static void Uninstall(FoldingManager manager) => manager._textView.Services.RemoveService(typeof(FoldingManager));

    /// <summary>Replaces the foldings; they must come sorted by start offset.</summary>
    public void UpdateFoldings(IEnumerable<NewFolding> newFoldings, int firstErrorOffset)
    {
        var foldings = newFoldings.ToList();
        for (int i = 1; i < foldings.Count; i++)
            if (foldings[i].StartOffset < foldings[i - 1].StartOffset)
                throw new ArgumentException("Foldings must be sorted by start offset.", nameof(newFoldings));
        Foldings = foldings;
    }
}

/// <summary>Folds each XML element that spans more than one line; a document that isn't well-formed keeps its foldings.</summary>
public class XmlFoldingStrategy
{
    public void UpdateFoldings(FoldingManager manager, TextDocument document)
    {
        var foldings = new List<NewFolding>();
        var open = new Stack<int>();
        try
        {
            using var reader = XmlReader.Create(document.CreateReader(), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null });
            var info = (IXmlLineInfo)reader;
            while (reader.Read())
            {
                int offset = document.GetLineByNumber(info.LineNumber).Offset + info.LinePosition - 1;
                if (reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) open.Push(offset - 1);
                else if (reader.NodeType == XmlNodeType.EndElement)
                {
                    int start = open.Pop(), end = document.Text.IndexOf('>', offset) + 1;
                    if (document.GetLineByOffset(end).LineNumber > document.GetLineByOffset(start).LineNumber)
                        foldings.Add(new NewFolding(start, end));
                }
            }
        }
        catch (XmlException)
        {
            return;
        }
        manager.UpdateFoldings(foldings.OrderBy(f => f.StartOffset), -1);
    }
}
