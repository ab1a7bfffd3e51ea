/*
 * Tests DocumentPreviewCoordinator, which turns a split-view document's text into a CSV, TSV, JSON
 * or SVG preview according to its title and stores the HTML in PreviewHtml. Rendering goes through
 * an injected function that receives the render work and returns a task. That lets one test
 * complete renders at once and another complete them out of order.
 */
using NotepadPlusPlusClone.Models;
using NotepadPlusPlusClone.Services;
using NotepadPlusPlusClone.ViewModels;

namespace NotepadPlusPlusClone.Tests;

public class DocumentPreviewCoordinatorTests
{
    private sealed class Logger : IAppLogger
    {
        public void LogInformation(string message) { }
        public void LogWarning(string message) { }
        /// <summary>
        /// Errors are rethrown instead of logged, so a failure inside the coordinator fails the
        /// test.
        /// </summary>
        public void LogError(Exception exception, string message) => throw exception;
    }

    /// <summary>
    /// No case here renders Markdown; throwing makes an unexpected Markdown render visible.
    /// </summary>
    private sealed class NoMarkdown : IMarkdownRenderingService
    {
        public string RenderMarkdownToHtml(string markdownText, bool isDarkTheme) => throw new NotSupportedException();
    }

    /// <summary>
    /// Only the render scheduler differs between tests; every other dependency is fixed.
    /// </summary>
    private static DocumentPreviewCoordinator Create(Func<Func<string>, Task<string>> renderOffUiThread) =>
        new(new NoMarkdown(), new CsvRenderingService(), new SvgRenderingService(), new JsonRenderingService(),
            new Logger(), () => false, () => { }, renderOffUiThread);

    private static DocumentViewModel Preview(string title, string text)
    {
        var doc = new DocumentViewModel { Title = title };
        doc.LoadContent(text);
        doc.ViewMode = DocumentViewMode.Split;
        return doc;
    }

    [Theory]
    [InlineData("data.csv", "name,qty\napple,3", "<td>apple</td>")]
    [InlineData("data.tsv", "name\tqty\napple\t3", "<td>apple</td>")]
    [InlineData("data.json", "{\"fruit\": \"apple\"}", "apple")]
    [InlineData("pic.svg", "<svg/>", "data:image/svg+xml;charset=utf-8;base64,PHN2Zy8+")]
    public void Render_PutsThePreviewIntoPreviewHtml(string title, string text, string expected)
    {
        var doc = Preview(title, text);

        // Running the render and returning a completed task makes PreviewHtml set before Render
        // returns.
        Create(render => Task.FromResult(render())).Render(doc);

        Assert.Contains(expected, doc.PreviewHtml);
    }

    [Fact]
    public void Render_DropsAnOlderRenderThatFinishesLast()
    {
        var doc = Preview("data.csv", "h\nold");
        var pending = new List<(Func<string> Render, TaskCompletionSource<string> Done)>();
        var coordinator = Create(render =>
        {
            var done = new TaskCompletionSource<string>();
            pending.Add((render, done));
            return done.Task;
        });

        // The first Render captures "old"; the text then changes and the second captures "new".
        // Completing the second before the first checks that the late, older result does not
        // overwrite the newer preview.
        coordinator.Render(doc);
        doc.Document!.Text = "h\nnew";
        coordinator.Render(doc);
        pending[1].Done.SetResult(pending[1].Render());
        pending[0].Done.SetResult(pending[0].Render());

        Assert.Contains("<td>new</td>", doc.PreviewHtml);
    }
}
