/*
 * Validates a typed line number for a go-to-line dialog. Go parses LineNumber; if it is within 1
 * to MaxLine it stores the value in Result and calls RequestClose, otherwise it sets ErrorMessage.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace NotepadPlusPlusClone.ViewModels;

public partial class GoToLineViewModel : ObservableObject
{
    public int MaxLine { get; set; }

    [ObservableProperty]
    private string _lineNumber = "";

    [ObservableProperty]
    private string _errorMessage = "";

    public int? Result { get; private set; }

    public string Prompt => $"Enter line number (1 - {MaxLine}):";

    public Action? RequestClose { get; set; }

    [RelayCommand]
    private void Go()
    {
        // Both bounds are inclusive: with MaxLine 50, "1" and "50" pass, while "0", "51" or "abc"
        // fail.
        if (int.TryParse(LineNumber, out var lineNum) && lineNum >= 1 && lineNum <= MaxLine)
        {
            Result = lineNum;
            RequestClose?.Invoke();
        }
        else
        {
            ErrorMessage = $"Please enter a number between 1 and {MaxLine}.";
        }
    }
}
