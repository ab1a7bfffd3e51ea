/*
 * Backs a help browser. The topic list is filtered through the content service as SearchQuery
 * changes, and the chosen topic's markdown is rendered to HTML for display. Changing the query
 * runs ApplySearchFilter, which refills FilteredTopics and picks a selection. Changing the
 * selection runs RenderSelectedTopic. The constructor requires at least one topic, and the host
 * calls RefreshForTheme after a theme switch because rendering reads App.IsDarkTheme.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using NotepadPlusPlusClone.Models;
using NotepadPlusPlusClone.Services;

namespace NotepadPlusPlusClone.ViewModels;

public partial class HelpViewModel : ObservableObject
{
    private readonly IHelpContentService _helpContentService;
    private readonly IMarkdownRenderingService _markdownRenderingService;
    /// <summary>
    /// Full topic list fetched once at construction. ShowTopicById searches this list, so it can
    /// select a topic that the current filter hides.
    /// </summary>
    private readonly IReadOnlyList<HelpTopic> _allTopics;
    private readonly IAppLogger _logger = new AppLogger();

    public ObservableCollection<HelpTopic> FilteredTopics { get; } = new();

    [ObservableProperty]
    private HelpTopic? _selectedTopic;

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    [ObservableProperty]
    private string _renderedHtml = string.Empty;

    public HelpViewModel(
        IHelpContentService helpContentService,
        IMarkdownRenderingService markdownRenderingService)
    {
        _helpContentService = helpContentService ?? throw new ArgumentNullException(nameof(helpContentService));
        _markdownRenderingService = markdownRenderingService ?? throw new ArgumentNullException(nameof(markdownRenderingService));

        _allTopics = _helpContentService.GetTopics();
        if (_allTopics.Count == 0)
        {
            throw new InvalidOperationException("No help topics were loaded.");
        }

        ApplySearchFilter();
        SelectedTopic = FilteredTopics[0];
    }

    public void ShowTopicById(string topicId)
    {
        if (string.IsNullOrWhiteSpace(topicId))
        {
            throw new ArgumentException("Topic ID must be provided.", nameof(topicId));
        }

        var topic = _allTopics.FirstOrDefault(item =>
            string.Equals(item.Id, topicId, StringComparison.OrdinalIgnoreCase));
        if (topic == null)
        {
            throw new KeyNotFoundException($"Unknown help topic ID: '{topicId}'.");
        }

        SelectedTopic = topic;
    }

    public void RefreshForTheme()
    {
        // Re-renders the current topic so the HTML reflects the present App.IsDarkTheme value.
        RenderSelectedTopic();
    }

    partial void OnSearchQueryChanged(string value)
    {
        ApplySearchFilter();
    }

    partial void OnSelectedTopicChanged(HelpTopic? value)
    {
        RenderSelectedTopic();
    }

    private void ApplySearchFilter()
    {
        // Captured before the list is cleared so the same topic, matched by ID ignoring case,
        // stays selected if it still matches. Otherwise the first match is chosen.
        var previousSelectionId = SelectedTopic?.Id;
        var matches = _helpContentService.SearchTopics(SearchQuery);

        FilteredTopics.Clear();
        foreach (var topic in matches)
        {
            FilteredTopics.Add(topic);
        }

        // With no matches, both the selection and the rendered HTML are cleared.
        if (FilteredTopics.Count == 0)
        {
            RenderedHtml = string.Empty;
            SelectedTopic = null;
            return;
        }

        var preservedSelection = string.IsNullOrWhiteSpace(previousSelectionId)
            ? null
            : FilteredTopics.FirstOrDefault(topic =>
                string.Equals(topic.Id, previousSelectionId, StringComparison.OrdinalIgnoreCase));
        SelectedTopic = preservedSelection ?? FilteredTopics[0];
    }

    private void RenderSelectedTopic()
    {
        if (SelectedTopic == null)
        {
            RenderedHtml = string.Empty;
            return;
        }

        try
        {
            var markdown = _helpContentService.GetTopicMarkdown(SelectedTopic.Id);
            RenderedHtml = _markdownRenderingService.RenderMarkdownToHtml(markdown, App.IsDarkTheme);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to render help topic '{SelectedTopic.Id}'.");
            // Failures are logged and shown as an inline error paragraph instead of propagating to
            // the binding.
            RenderedHtml = $"<p style='color:red'>Error loading topic: {ex.Message}</p>";
        }
    }
}
