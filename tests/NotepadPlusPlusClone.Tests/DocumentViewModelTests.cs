/*
 * Tests DocumentViewModel. Edits set IsModified and move or merge bookmarks with their lines,
 * loaded text leaves nothing to undo, and zoom scales the bound font size.
 */
using NotepadPlusPlusClone.ViewModels;

namespace NotepadPlusPlusClone.Tests;

public class DocumentViewModelTests
{
    private static DocumentViewModel Load(string text, params int[] bookmarks)
    {
        var vm = new DocumentViewModel();
        vm.LoadContent(text);
        vm.RestoreBookmarks(bookmarks);
        return vm;
    }

    [Fact]
    public void Edit_MarksModifiedAndShiftsBookmarksBelowIt()
    {
        var vm = Load("a\nb\nc\nd", 1, 2, 4);
        Assert.False(vm.IsModified);

        vm.Document!.Insert(vm.Document.GetLineByNumber(2).Offset, "x\r\ny\r");

        Assert.True(vm.IsModified);
        Assert.Equal([1, 4, 6], vm.BookmarkedLines);
    }

    [Fact]
    public void RemovingALineBreak_MergesBookmarksOntoTheJoinedLine()
    {
        var vm = Load("a\nb\nc\nd", 2, 3, 4);

        vm.Document!.Remove(3, 1);

        Assert.Equal([2, 3], vm.BookmarkedLines);
    }

    [Fact]
    public void Undo_AfterLoad_KeepsTheLoadedText_AndUndoesALaterEditBackToIt()
    {
        var vm = Load("a\nb");

        // Undo right after LoadContent has nothing to revert, so the loaded text remains and the
        // document stays unmodified.
        vm.Document!.Undo();
        Assert.Equal("a\nb", vm.Document.Text);
        Assert.False(vm.IsModified);

        vm.Document.Insert(1, "x");
        vm.Document.Undo();
        Assert.Equal("a\nb", vm.Document.Text);
    }

    [Fact]
    public void Zoom_ScalesTheEditorFontSize_AndTellsTheBinding()
    {
        var vm = new DocumentViewModel { BaseFontSize = 10 };
        var changed = new List<string?>();
        vm.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        // 1.5 × 10 gives 15, then 1.5 × 12 gives 18; each of the two assignments raises a
        // ZoomFontSize change.
        vm.ZoomLevel = 1.5;
        vm.BaseFontSize = 12;

        Assert.Equal(18, vm.ZoomFontSize);
        Assert.Equal(2, changed.Count(name => name == nameof(DocumentViewModel.ZoomFontSize)));
    }
}
