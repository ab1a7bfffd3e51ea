// Stand-in for AvalonEdit's IHighlightingDefinition (the AvalonEdit package can't be had here), written from the
// project's callers. No WPF type: the test project compiles this file too.
namespace ICSharpCode.AvalonEdit.Highlighting;

/// <summary>A named syntax-highlighting language.</summary>
public interface IHighlightingDefinition
{
    string Name { get; }
}
