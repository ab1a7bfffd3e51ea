/*
 * Tests HelpContentService over its built-in content. The table of contents holds a quickstart
 * topic, and every topic's Markdown opens with a level-one heading. Searching "bookmark" ranks the
 * bookmarks topic first, and an unknown topic id throws KeyNotFoundException.
 */
using NotepadPlusPlusClone.Services;

namespace NotepadPlusPlusClone.Tests;

public class HelpContentServiceTests
{
    // No folder: the embedded resources, as HelpWindow loads them.
    private readonly HelpContentService _service = new();

    [Fact]
    public void LoadsShippedTocAndEveryTopic()
    {
        var topics = _service.GetTopics();
        Assert.Contains(topics, t => t.Id == "quickstart");
        Assert.All(topics, t => Assert.StartsWith("# ", _service.GetTopicMarkdown(t.Id)));
    }

    [Fact]
    public void Search_FindsTopicByKeyword()
    {
        Assert.Equal("bookmarks", _service.SearchTopics("bookmark")[0].Id);
        Assert.Empty(_service.SearchTopics("nosuchwordanywhere"));
    }

    [Fact]
    public void UnknownTopicId_IsRefused()
    {
        Assert.Throws<KeyNotFoundException>(() => _service.GetTopicMarkdown("no-such-topic"));
    }
}
