using System.Collections.Generic;
using NotepadPlusPlusClone.Models;

namespace NotepadPlusPlusClone.Services;

/// <summary>
/// Provides the embedded help guide as a searchable set of markdown topics.
/// </summary>
public interface IHelpContentService
{
    /// <summary>Returns every help topic.</summary>
    IReadOnlyList<HelpTopic> GetTopics();

    /// <summary>Markdown body for the requested topic, or null when unknown.</summary>
    string? GetTopicMarkdown(string topicId);

    /// <summary>
    /// Searches help topics for the given query.
    /// </summary>
    IReadOnlyList<HelpTopic> SearchTopics(string? query);
}
