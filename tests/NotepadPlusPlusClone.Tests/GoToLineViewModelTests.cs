/*
 * Tests that GoToLineViewModel's GoCommand accepts only whole numbers from 1 to MaxLine. A valid
 * entry sets Result and calls RequestClose; anything else leaves Result null, keeps the dialog
 * open and shows the range message.
 */
using NotepadPlusPlusClone.ViewModels;

namespace NotepadPlusPlusClone.Tests;

public class GoToLineViewModelTests
{
    [Theory]
    [InlineData("5", 5)]
    [InlineData("0", null)]
    [InlineData("6", null)]
    [InlineData("abc", null)]
    public void Go_AcceptsOnlyLinesInRange(string input, int? expected)
    {
        var closed = false;
        var vm = new GoToLineViewModel { MaxLine = 5, LineNumber = input, RequestClose = () => closed = true };

        vm.GoCommand.Execute(null);

        Assert.Equal(expected, vm.Result);
        Assert.Equal(expected.HasValue, closed);
        Assert.Equal(expected.HasValue ? "" : "Please enter a number between 1 and 5.", vm.ErrorMessage);
    }
}
